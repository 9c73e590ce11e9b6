/*
 * Checks the About and Configuration pages and the localizer against the running program. About
 * must list the installation package, PKCS#11, GUI and RepoServer components and both seeded
 * providers. Its licence button is enabled only while the licence file exists beside the test
 * binaries. The settings test changes language, theme and two flags through the view model, reads
 * them back from a fresh config load and a fresh view model, then restores the defaults. The i18n
 * test loads a hand-edited translation file from a temporary working folder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.VisualTree;
using CloudSigner.Configuration;
using CloudSignerNg.Interfaces;
using CloudSignerNg.ViewModels;
using CloudSignerNg.Views;
using Microsoft.Extensions.DependencyInjection;

namespace CloudSignerNg.Tests;

public class PagesTests
{
	/// <summary>
	/// One shared localizer instance, so a language change here is seen by every later test; each
	/// test that changes it restores English.
	/// </summary>
	private static Localizer.Localizer Text => Localizer.Localizer.Instance;

	[AvaloniaFact]
	public async Task About_lists_versions_and_providers_and_offers_the_licence_only_when_it_exists()
	{
		// The provider names asserted below come from the repository, so the program must have
		// read the providers first.
		await TestApp.Connected();
		var about = (AboutViewModel)ServicesRegistry.ServiceProvider.GetKeyedService<IPageViewModel>("About")!;
		about.OnShow();

		Assert.Equal([Text["AboutView_InstallationPackage"], "PKCS#11", "GUI", "RepoServer"], about.SoftwareComponents.Select(c => c.Label));
		Assert.Equal("1.0.0.0", about.SoftwareComponents[2].Value);
		Assert.Equal("1.0.0.0", about.SoftwareComponents[3].Value);
		Assert.Equal(["Cloud provider", "Offline provider"], about.Providers.Select(p => p.Name));

		// The licence file name itself is looked up in the translation table.
		var licence = Path.Combine(AppContext.BaseDirectory, Text["AboutViewModel_Licence"]);
		Assert.False(LicenceButton(about).IsEnabled);
		File.WriteAllText(licence, "licence");
		try
		{
			Assert.True(LicenceButton(about).IsEnabled);
		}
		finally
		{
			File.Delete(licence);
		}
	}

	/// <summary>
	/// A new view is built for each check, so the button's enabled state reflects the file as it is
	/// at that moment; the button is found by its bound command rather than by its text.
	/// </summary>
	private static Button LicenceButton(AboutViewModel about)
	{
		var window = new Window { Content = new AboutView { DataContext = about } };
		window.Show();
		var button = window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == about.ShowLicenseCommand);
		window.Close();
		return button;
	}

	[AvaloniaFact]
	public void Settings_apply_at_once_and_are_read_back_on_the_next_start()
	{
		var settings = (ConfigurationViewModel)ServicesRegistry.ServiceProvider.GetKeyedService<IPageViewModel>("Configuration")!;
		Assert.Equal(["en", "pl"], settings.Languages.Select(l => l.Code).Order());
		var english = Text["ConfigurationView_Settings"];
		try
		{
			// CurrentLanguage is an index into Languages, so the language code is first turned
			// into its position.
			settings.CurrentLanguage = settings.Languages.ToList().FindIndex(l => l.Code == "pl");
			Assert.Equal("pl", Text.Language);
			Assert.NotEqual(english, Text["ConfigurationView_Settings"]);
			settings.CurrentTheme = settings.Themes.ToList().FindIndex(t => t.Name == "dark");
			Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
			settings.SessionOTT = true;
			settings.HideWindowAfterSuccessfulSign = true;

			// A separate config loaded from disk shows the setters saved at once; AutoAcceptOTT,
			// never touched, must still read false.
			var saved = new CloudSignerConfig();
			saved.Load();
			Assert.Equal(("pl", "dark", true, true, false), (saved.Settings.Culture, saved.Settings.Theme,
				saved.Settings.SessionOTT, saved.Settings.HideWindowAfterSuccessfulSign, saved.Settings.AutoAcceptOTT));

			var next = new ConfigurationViewModel();
			Assert.Equal(("pl", "dark", true), (next.Languages[next.CurrentLanguage].Code, next.Themes[next.CurrentTheme].Name, next.SessionOTT));
		}
		finally
		{
			settings.CurrentLanguage = settings.Languages.ToList().FindIndex(l => l.Code == "en");
			// Theme index 0 is the one that maps back to ThemeVariant.Default, as the last
			// assertion checks.
			settings.CurrentTheme = 0;
			settings.SessionOTT = false;
			settings.HideWindowAfterSuccessfulSign = false;
		}
		Assert.Equal(english, Text["ConfigurationView_Settings"]);
		Assert.Equal(ThemeVariant.Default, Application.Current!.RequestedThemeVariant);
	}

	[AvaloniaFact]
	public void I18_dev_mode_reads_translations_from_the_working_folder()
	{
		var folder = Directory.CreateTempSubdirectory("i18n-dev").FullName;
		Directory.CreateDirectory(Path.Combine(folder, "i18n"));
		File.WriteAllText(Path.Combine(folder, "i18n", "en.json"), "{ \"AboutView_About\": \"Two\\\\nlines\", } // hand-edited");
		var working = Directory.GetCurrentDirectory();
		Directory.SetCurrentDirectory(folder);
		try
		{
			Text.I18DevMode = true;
			Assert.True(Text.LoadLanguage("en"));
			Assert.Equal("Two\nlines", Text["AboutView_About"]);
			// A key missing from the loaded table comes back as the language code, a colon and the
			// key.
			Assert.Equal("en:AboutView_Providers", Text["AboutView_Providers"]);

			// An unknown language keeps the table loaded before it.
			Assert.False(Text.LoadLanguage("xx"));
			Assert.Equal("Two\nlines", Text["AboutView_About"]);
		}
		finally
		{
			Text.I18DevMode = false;
			Directory.SetCurrentDirectory(working);
			Text.LoadLanguage("en");
		}
		// With dev mode off, reloading English returns to the built-in table, where this key has a
		// translation.
		Assert.NotEqual("en:AboutView_Providers", Text["AboutView_Providers"]);
	}
}
