/*
 * Checks the main window opened from the tray, and the view locator. Tray commands open or reuse
 * one MainWindow and select its page. The carousel gains and loses a tile as a separate client
 * creates and deletes a card in the repository, with the add tile staying last. The locator builds
 * the view named after a view model; when no such view exists it returns a TextBlock naming the
 * missing type.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CloudSigner.DataModel;
using CloudSignerNg.Interfaces;
using CloudSignerNg.ViewModels;
using CloudSignerNg.Views;
using Microsoft.Extensions.DependencyInjection;

namespace CloudSignerNg.Tests;

public class MainWindowTests
{
	[AvaloniaFact]
	public async Task Tray_pages_open_one_main_window_whose_carousel_follows_the_repository()
	{
		var tray = (TrayViewModel)ServicesRegistry.ServiceProvider.GetService<ITrayViewModel>()!;
		await TestApp.Connected();

		tray.SettingsCommand.Execute().Subscribe();
		var window = Assert.IsType<MainWindow>(TestApp.Lifetime.MainWindow);
		var main = (MainWindowViewModel)window.DataContext!;
		Assert.True(main.IsConfigurationViewSelected);

		tray.KeysCommand.Execute().Subscribe();
		// A second tray command reuses the same window and only changes its page.
		Assert.Same(window, TestApp.Lifetime.MainWindow);
		Assert.True(main.IsKeysViewSelected);
		main.ChangePageCommand.Execute("Certificates").Subscribe();
		Assert.True(main.IsCertificatesViewSelected);
		main.ChangePageCommand.Execute("About").Subscribe();
		Assert.IsType<AboutViewModel>(main.CurrentPage);
		Assert.Contains(main.Cards, c => c is CarouselAddCardViewModel);

		var client = TestApp.Client();
		try
		{
			var path = TestApp.CreateCard(client, new Card { Label = "Live card", SerialNumber = "0123456789ABCDEF", Provider = "/providers/1" });
			await TestApp.WaitFor(() => main.Cards.OfType<CarouselCardViewModel>().Any(c => c.Card.NodePath == path));
			var tile = main.Cards.OfType<CarouselCardViewModel>().Single(c => c.Card.NodePath == path);
			// The 16-character serial number is shown shortened to its first and last four
			// characters.
			Assert.Equal(("Live card", "0123...CDEF", "Cloud provider", false), (tile.UserName, tile.Hash, tile.Provider, tile.Inserted));
			Assert.IsType<CarouselAddCardViewModel>(main.Cards.Last());

			client.Delete<Card>(path);
			await TestApp.WaitFor(() => main.Cards.OfType<CarouselCardViewModel>().All(c => c.Card.NodePath != path));
		}
		finally
		{
			client.Disconnect();
			window.Close();
		}
	}

	[AvaloniaFact]
	public void ViewLocator_builds_the_view_named_after_the_view_model()
	{
		var locator = new ViewLocator();
		Assert.IsType<CarouselAddCardView>(locator.Build(new CarouselAddCardViewModel(null!)));
		var missing = Assert.IsType<TextBlock>(locator.Build(new TrayViewModel()));
		// No TrayView exists, so the locator returns a TextBlock whose text ends with the type
		// name it looked for.
		Assert.EndsWith("CloudSignerNg.Views.TrayView", missing.Text);
	}
}
