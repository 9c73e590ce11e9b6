/*
 * Builds the static list of selectable themes with localized names and applies a chosen theme to
 * the running Avalonia application. InitializeThemes must run before SelectConfiguredTheme, which
 * searches that list for the configured name. It must also run after the language is loaded, or
 * the names will be fallback keys.
 */
using Avalonia.Styling;
using CloudSigner.Configuration;
using CloudSignerNg.Localizer;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Linq;
using Avalonia;

namespace CloudSignerNg.ThemeSelector
{
	public class ThemeSelector
	{
		private static List<Theme> _themes = new List<Theme>();
		private static ThemeVariant _selectedTheme = ThemeVariant.Default;

		public static IReadOnlyList<Theme> Themes => _themes;
		public static ThemeVariant SelectedTheme => _selectedTheme;

		public static void InitializeThemes()
		{
			_themes = new List<Theme>()
			{
				new Theme(Theme.Default, Localizer.Localizer.Instance["ConfigurationView_Default"]),
				new Theme(Theme.Light, Localizer.Localizer.Instance["ConfigurationView_Light"]),
				new Theme(Theme.Dark, Localizer.Localizer.Instance["ConfigurationView_Dark"])
			};
		}

		public static void SelectConfiguredTheme()
		{
			ICloudSignerConfig? cfg = ServicesRegistry.ServiceProvider.GetService<ICloudSignerConfig>();
			if (cfg != null)
			{
				cfg.Load();
				// A configured name that matches no theme, or an empty theme list, leaves the
				// current theme unchanged.
				var theme = _themes.FirstOrDefault(v => v.Name.CompareTo(cfg.Settings.Theme) == 0);

				if (theme != null)
				{
					SelectTheme(theme);
				}
			}
		}

		public static void SelectTheme(Theme theme)
		{
			var app = Application.Current;
			// Without a running application nothing changes, including SelectedTheme.
			if (app == null)
				return;

			// Any name other than light or dark, default included, maps to ThemeVariant.Default.
			switch (theme.Name)
			{
				case Theme.Light:
					_selectedTheme = ThemeVariant.Light;
					break;
				case Theme.Dark:
					_selectedTheme = ThemeVariant.Dark;
					break;
				default:
					_selectedTheme = ThemeVariant.Default;
					break;
			}

			// Sets the theme for the whole application. WindowsUtil.UpdateLayout copies this value
			// onto some windows.
			app.RequestedThemeVariant = _selectedTheme;
		}
	}
}
