/*
 * Exercises adding, synchronizing, inserting, renaming and deleting cards through the app's view
 * models and views, with a provider that accepts one code and refuses others. AddCard drives the
 * add-card page from the carousel's add tile to the end of the provider transaction. AddedCard
 * then confirms the page and selects the new tile, and CardDataTests reuses it together with Tile.
 * Tile returns null until the repository change reaches the carousel, which is why the tests wait
 * on it.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using CloudSigner.DataModel;
using CloudSignerNg.Interfaces;
using CloudSignerNg.Util;
using CloudSignerNg.ViewModels;
using CloudSignerNg.Views;
using Microsoft.Extensions.DependencyInjection;

namespace CloudSignerNg.Tests;

public class CardsTests
{
	/// <summary>
	/// SingleOrDefault returns null while the tile is missing or after it is gone, and throws if
	/// two tiles share one path.
	/// </summary>
	internal static CarouselCardViewModel Tile(string path) =>
		TestApp.Main.Cards.OfType<CarouselCardViewModel>().SingleOrDefault(c => c.Card.NodePath == path);

	/// <summary>Adds a card through the add-card page with the given code; returns the page.</summary>
	private static async Task<AddNewCardViewModel> AddCard(string ott)
	{
		await TestApp.Connected();
		TestApp.Main.ChangeView("About");
		TestApp.Main.Cards.OfType<CarouselAddCardViewModel>().Single().OnAddCardCommand.Execute().Subscribe();
		var page = Assert.IsType<AddNewCardViewModel>(TestApp.Main.CurrentPage);
		// The code-taking provider is chosen here; the add-card test shows that Offline provider
		// leaves OttEnabled false.
		page.SelectedProvider = page.Providers.Single(p => p.Name == "Cloud provider");
		page.OttCode = ott;
		page.OttComplete = true;
		// This first execution starts the provider transaction. The page stays current until a
		// later execution after TransactionDone leaves it.
		page.CreateCardCommand.Execute().Subscribe();
		await TestApp.WaitFor(() => page.TransactionDone);
		return page;
	}

	/// <summary>A filled card, added as the user does; the main window's selection moves to it.</summary>
	public static async Task<string> AddedCard()
	{
		var page = await AddCard("123456");
		// The page shows only a shortened serial number, so CardShownBy looks for the stored card
		// whose serial number shortens to the same text.
		var path = CardShownBy(page).NodePath;
		page.CreateCardCommand.Execute().Subscribe();
		await TestApp.WaitFor(() => Tile(path) != null);
		TestApp.Main.OnCardSelected(Tile(path));
		return path;
	}

	/// <summary>
	/// Single throws if no stored card, or more than one, has that shortened serial number.
	/// </summary>
	private static Card CardShownBy(AddNewCardViewModel page) =>
		TestApp.Context.GetAllCards().Single(c => DataUtil.Shorten(c.SerialNumber, 4) == page.SerialNumber);

	[AvaloniaFact]
	public async Task Add_card_creates_it_at_the_provider_and_returns_to_the_cards_view()
	{
		await TestApp.Connected();
		TestApp.Main.Cards.OfType<CarouselAddCardViewModel>().Single().OnAddCardCommand.Execute().Subscribe();
		var page = Assert.IsType<AddNewCardViewModel>(TestApp.Main.CurrentPage);
		// Choosing the provider that takes no code must disable the code field before the real add
		// starts.
		page.SelectedProvider = page.Providers.Single(p => p.Name == "Offline provider");
		Assert.False(page.OttEnabled);

		page = await AddCard("123456");
		Assert.False(page.TransactionError);
		Assert.Equal(Localizer.Localizer.Instance["AddNewCardView_NewCardLabel"], page.Label);
		var card = CardShownBy(page);
		// A card added with the accepted code comes back with two keys, and CardDataTests relies
		// on keys[0] and keys[1].
		Assert.Equal(2, card.Keys.Length);

		page.CreateCardCommand.Execute().Subscribe();
		Assert.IsType<CardViewModel>(TestApp.Main.CurrentPage);
		Assert.NotNull(Tile(card.NodePath));
		// Leaving the page after a successful add resets it to its initial state.
		Assert.True(page.Initial);
	}

	[AvaloniaFact]
	public async Task A_refused_code_shows_the_providers_message()
	{
		// With the code 000000 the page shows the provider's message and keeps its button enabled.
		// Executing the command again returns the page to Initial.
		var page = await AddCard("000000");
		Assert.True(page.TransactionError);
		Assert.Equal("The one-time code was refused", page.ErrorMessage);
		Assert.True(page.ButtonEnabled);
		page.CreateCardCommand.Execute().Subscribe();
		Assert.True(page.Initial);
	}

	[AvaloniaFact]
	public async Task A_canceled_transaction_lets_the_add_and_synchronize_pages_start_again()
	{
		await TestApp.Connected();
		var client = TestApp.Client();
		try
		{
			// created collects the paths of transaction nodes made under /data_transactions/.
			// Patching one node's State to Canceled in the repository must clear the page's error
			// and let a code be entered again.
			var created = TestApp.Created(client, "/data_transactions/");
			var add = await AddCard("000000");
			await TestApp.WaitFor(() => created.Count == 1);
			client.Patch(created[0], new { State = "Canceled" });
			await TestApp.WaitFor(() => !add.TransactionError);
			Assert.False(add.TransactionInProgress);
			Assert.True(add.OttEnabled);

			// A card with a sync error state, so its page offers synchronization as the next lines
			// expect.
			var path = TestApp.CreateCard(client, new Card { Label = "Changed", Provider = "/providers/1", SyncStatus = SyncStatus.SyncError_CardChanged });
			await TestApp.WaitFor(() => Tile(path) != null);
			TestApp.Main.OnCardSelected(Tile(path));
			((CardViewModel)TestApp.Main.CurrentPage).SynchronizeCardCommand.Execute().Subscribe();
			var sync = Assert.IsType<SynchronizeCardViewModel>(TestApp.Main.CurrentPage);
			// In round one, 000000 fails and the second transaction node is cancelled, which must
			// clear the error; in round two, 123456 succeeds. The synchronize page must stay
			// current while the command runs.
			foreach (var ott in new[] { "000000", "123456" })
			{
				sync.OttCode = ott;
				sync.OttComplete = true;
				sync.SynchronizeCardCommand.Execute().Subscribe();
				Assert.Same(sync, TestApp.Main.CurrentPage);
				await TestApp.WaitFor(() => sync.TransactionDone);
				if (ott == "000000")
				{
					await TestApp.WaitFor(() => created.Count == 2);
					client.Patch(created[1], new { State = "Canceled" });
					await TestApp.WaitFor(() => !sync.TransactionError);
					Assert.False(sync.TransactionInProgress);
				}
			}
			Assert.False(sync.TransactionError);
			// Executing the command after the successful round leaves the synchronize page before
			// the card is deleted.
			sync.SynchronizeCardCommand.Execute().Subscribe();
			client.Delete<Card>(path);
		}
		finally
		{
			client.Disconnect();
		}
	}

	[AvaloniaFact]
	public async Task Card_page_inserts_renames_and_deletes_the_selected_card()
	{
		var path = await AddedCard();
		var page = Assert.IsType<CardViewModel>(TestApp.Main.CurrentPage);
		Assert.Equal(path, page.Card!.NodePath);
		Assert.Equal("Cloud provider", page.Properties[2].Value);

		// The card's path shows up in a reader through the context right away, while the tile's
		// Inserted flag follows later through the repository, hence the wait.
		page.ToggleCardCommand.Execute().Subscribe();
		Assert.True(page.CardInserted);
		Assert.Contains(TestApp.Context.GetAllReaders(), r => r.Card == path);
		await TestApp.WaitFor(() => Tile(path).Inserted);
		page.ToggleCardCommand.Execute().Subscribe();
		Assert.False(page.CardInserted);
		await TestApp.WaitFor(() => !Tile(path).Inserted);

		// Rename through the view's dialog.
		var window = new Window { Content = new CardView { DataContext = page } };
		window.Show();
		// The rename link is the only HyperlinkButton with a command that is not the toggle,
		// delete or synchronize command.
		var open = window.GetVisualDescendants().OfType<HyperlinkButton>()
			.Single(b => b.Command is not null && b.Command != page.ToggleCardCommand && b.Command != page.DeleteCardCommand && b.Command != page.SynchronizeCardCommand);
		open.Command!.Execute(null);
		// Pending jobs run first so that the dialog and its CardName TextBox exist before the
		// lookup.
		TestApp.RunJobs();
		var name = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "CardName");
		name.Text = "Renamed card";
		var raised = new List<string>();
		// The handler is subscribed before the change, so it catches the notification that follows
		// the repository update.
		Tile(path).PropertyChanged += (_, e) => raised.Add(e.PropertyName!);
		var change = window.GetVisualDescendants().OfType<Button>().Single(b => b.IsDefault);
		change.Command!.Execute(change.CommandParameter);
		await TestApp.WaitFor(() => Tile(path).UserName == "Renamed card");
		Assert.Contains(nameof(CarouselCardViewModel.UserName), raised);
		Assert.Equal("Renamed card", page.Properties[0].Value);

		// Delete after the confirm box.
		page.DeleteCardCommand.Execute().Subscribe();
		// The confirm box opens as an extra window, and its Yes button is found by its localized
		// label.
		await TestApp.WaitFor(() => TestApp.Lifetime.Windows.Count > 1 && YesButton() != null);
		YesButton()!.Command!.Execute(YesButton()!.CommandParameter);
		await TestApp.WaitFor(() => Tile(path) == null);
		window.Close();
	}

	[AvaloniaFact]
	public void A_card_missing_from_the_repository_is_shown_as_given()
	{
		// The page comes straight from the service provider and is updated with a card stored
		// nowhere. The unknown path and provider leave two properties empty, the sync error state
		// still makes it need synchronization, and no reader holds it.
		var page = (CardViewModel)ServicesRegistry.ServiceProvider.GetKeyedService<IPageViewModel>("Card")!;
		page.Update(new Card { NodePath = "/cards/gone", Label = "Gone", Provider = "/providers/9", SyncStatus = SyncStatus.SyncError_DataBlockChanged });
		Assert.Equal(["Gone", "", ""], page.Properties.Select(p => p.Value));
		Assert.True(page.NeedsSynchronization);
		Assert.False(page.CardInserted);
	}

	/// <summary>
	/// Searches every open window, because the confirm box is not the main window.
	/// </summary>
	private static Button YesButton() => TestApp.Lifetime.Windows.SelectMany(w => w.GetVisualDescendants()).OfType<Button>()
		.FirstOrDefault(b => Equals(b.Content, Localizer.Localizer.Instance["CardViewModel_DeleteCard_Yes"]));
}
