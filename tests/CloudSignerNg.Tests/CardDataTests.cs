/*
 * Drives the card pages of the running test app through their view models, against the repository
 * the app is connected to, and checks both the repository and what the views show. One test
 * synchronizes the seeded card /cards/1 first with a refused code and then with an accepted one.
 * One opens the certificate and key pages of a card added through the UI and jumps between them.
 * One checks which cards and providers get the sync status check flag. Cards created here through
 * a separate client are deleted again before each test ends.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using CloudSignerNg.Views;
using CloudSigner.DataModel;
using CloudSignerNg.Interfaces;
using CloudSignerNg.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CloudSignerNg.Tests;

public class CardDataTests
{
	[AvaloniaFact]
	public async Task Synchronize_fills_the_seeded_card_that_needs_it_after_a_refused_code()
	{
		// The carousel is filled asynchronously, so the test waits for the seeded tile to appear
		// before reading it.
		await TestApp.WaitFor(() => TestApp.Main.Cards.OfType<CarouselCardViewModel>().Any(c => c.Card.NodePath == "/cards/1"));
		await TestApp.Settle();
		var tile = TestApp.Main.Cards.OfType<CarouselCardViewModel>().Single(c => c.Card.NodePath == "/cards/1");
		// Both the tile and the card page must report NeedsSynchronization at the start, because
		// the loop below expects the flag to change.
		Assert.True(tile.NeedsSynchronization);
		TestApp.Main.OnCardSelected(tile);
		var card = Assert.IsType<CardViewModel>(TestApp.Main.CurrentPage);
		Assert.True(card.NeedsSynchronization);

		// Each round opens the synchronize page from the card page, enters a code and waits for
		// the transaction. In round one (111111, refused = true) the page must show the refusal
		// text and no serial number. In round two (123456) it must show no error, and the serial
		// number and label must appear as TextBlocks in SynchronizeCardView.
		foreach (var (ott, refused) in new[] { ("111111", true), ("123456", false) })
		{
			card.SynchronizeCardCommand.Execute().Subscribe();
			var sync = Assert.IsType<SynchronizeCardViewModel>(TestApp.Main.CurrentPage);
			sync.OttCode = ott;
			sync.OttComplete = true;
			sync.SynchronizeCardCommand.Execute().Subscribe();
			await TestApp.WaitFor(() => sync.TransactionDone);
			Assert.Equal(refused, sync.TransactionError);
			Assert.Equal(refused ? "The one-time code was refused" : "", sync.ErrorMessage);
			Assert.Equal(refused, sync.SerialNumber == "");
			// A real window around the view model checks that the serial number and label are
			// bound into visible text, not only set on the view model.
			var view = new Window { Content = new SynchronizeCardView { DataContext = sync } };
			view.Show();
			var texts = view.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
			// For the refused code the right side is false because SerialNumber is empty; for the
			// accepted code all three parts must hold.
			Assert.Equal(!refused, sync.SerialNumber != "" && texts.Contains(sync.SerialNumber) && texts.Contains(sync.Label));
			view.Close();
			// Executing the same command again after the transaction has finished returns to the
			// card page, which the next line checks.
			sync.SynchronizeCardCommand.Execute().Subscribe();
			card = Assert.IsType<CardViewModel>(TestApp.Main.CurrentPage);
			// After a refused code the link is offered again.
			Assert.Equal(refused, card.NeedsSynchronization);
		}
		// The tile's flag clears only after the repository change reaches the carousel, so it is
		// awaited; the stored card must then be Synchronized.
		await TestApp.WaitFor(() => !TestApp.Main.Cards.OfType<CarouselCardViewModel>().Single(c => c.Card.NodePath == "/cards/1").NeedsSynchronization);
		Assert.Equal(SyncStatus.Synchronized, TestApp.Context.GetAllCards().Single(c => c.NodePath == "/cards/1").SyncStatus);
	}

	[AvaloniaFact]
	public async Task Certificates_and_keys_show_the_selected_card_and_link_to_each_other()
	{
		// AddedCard adds a card through the UI and selects it, so the Certificates page opens on
		// that card.
		var path = await CardsTests.AddedCard();
		var keys = TestApp.Context.GetAllCards().Single(c => c.NodePath == path).Keys;

		TestApp.Main.ChangeView("Certificates");
		var certificates = Assert.IsType<CertificatesViewModel>(TestApp.Main.CurrentPage);
		// There is one certificate per key, in key order, and the first one is selected.
		Assert.Equal(keys.Select(k => k.CertificateId), certificates.Certificates.Select(c => c.CertificateId));
		Assert.Same(certificates.Certificates[0], certificates.Selected);
		Assert.Equal($"Virtual card {TestApp.Context.GetAllCards().Single(c => c.NodePath == path).SerialNumber} key 1", certificates.Selected!.Subject);
		Assert.Equal("0", certificates.Selected.Properties[3].Value);

		// Console output is redirected only around the command and restored before the assertion
		// reads what the command wrote.
		var output = new StringWriter();
		var console = Console.Out;
		Console.SetOut(output);
		certificates.ShowCertificateCommand.Execute().Subscribe();
		Console.SetOut(console);
		Assert.Contains(certificates.Selected.Subject, output.ToString());

		// Navigating by KeyId switches the main page to Keys with that key selected. The sixth
		// property must be a shortened hex value: six hex digits, three dots, six hex digits.
		certificates.NavigateKeyCommand.Execute(keys[1].KeyId).Subscribe();
		var keysPage = Assert.IsType<KeysViewModel>(TestApp.Main.CurrentPage);
		Assert.Equal(keys[1].KeyId, keysPage.Selected!.Id);
		Assert.Equal(["Signing key 2", "RSA", "0", keys[1].KeyId, "010001"], keysPage.Selected.Properties.Take(5).Select(p => p.Value));
		Assert.Matches("^[0-9a-f]{6}\\.\\.\\.[0-9a-f]{6}$", keysPage.Selected.Properties[5].Value);

		keysPage.NavigateCertificateCommand.Execute(keys[0].CertificateId).Subscribe();
		certificates = Assert.IsType<CertificatesViewModel>(TestApp.Main.CurrentPage);
		Assert.Equal(keys[0].CertificateId, certificates.Selected!.CertificateId);

		// A card without keys empties both pages.
		var client = TestApp.Client();
		// This keyless card is created directly in the repository; selecting it on both pages must
		// empty their lists and clear their selection.
		var bare = TestApp.CreateCard(client, new Card { Label = "No keys", Provider = "/providers/1" });
		await TestApp.WaitFor(() => CardsTests.Tile(bare) != null);
		certificates.OnCardSelected(CardsTests.Tile(bare));
		keysPage.OnCardSelected(CardsTests.Tile(bare));
		Assert.Equal((0, null), (certificates.Certificates.Count, certificates.Selected));
		Assert.Equal((0, null), (keysPage.Keys.Count, keysPage.Selected));
		client.Delete<Card>(bare);
		client.Disconnect();
	}

	[AvaloniaFact]
	public async Task Sync_status_checks_go_to_cards_of_connected_providers_and_providers_that_need_them()
	{
		await TestApp.Connected();
		var client = TestApp.Client();
		try
		{
			var online = TestApp.CreateCard(client, new Card { Label = "Online", Provider = "/providers/1" });
			var offline = TestApp.CreateCard(client, new Card { Label = "Offline", Provider = "/providers/2" });
			// The provider's flag is cleared first, so a true on /providers/1 afterwards can only
			// come from CheckSyncRequired(true).
			client.Patch("/providers/1", new { SyncStatusCheckRequired = false });

			// The hourly check waits for its hour.
			TestApp.Context.CheckSyncRequired(false);
			Assert.False(client.Read<SyncFlag>(online).SyncStatusCheckRequired);

			// The assertions expect the flag to be set on the card of /providers/1 and on that
			// provider, and left unset on /providers/2 and its card.
			TestApp.Context.CheckSyncRequired(true);
			Assert.True(client.Read<SyncFlag>(online).SyncStatusCheckRequired);
			Assert.False(client.Read<SyncFlag>(offline).SyncStatusCheckRequired);
			Assert.True(client.Read<SyncFlag>("/providers/1").SyncStatusCheckRequired);
			Assert.False(client.Read<SyncFlag>("/providers/2").SyncStatusCheckRequired);
			client.Delete<Card>(online);
			client.Delete<Card>(offline);
		}
		finally
		{
			client.Disconnect();
		}
	}

	/// <summary>
	/// Reads only the SyncStatusCheckRequired field of a node, so the same type serves both the
	/// card paths and the provider paths above.
	/// </summary>
	private class SyncFlag : RepoNode
	{
		public bool SyncStatusCheckRequired { get; set; }
	}
}
