/*
 * Backs the system tray icon. It exposes commands that exit the app, bring up or create the main
 * window on a named page, or open the signature window, and it maps the application state to a
 * tray icon and tooltip. Setting AppState raises a change notification and then recomputes ToolTip
 * and Icon, each of which raises its own notification. The window commands look for an existing
 * window in the desktop lifetime before creating a new one with a view model resolved through
 * ServicesRegistry.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CloudSignerNg.Interfaces;
using CloudSignerNg.Models;
using CloudSignerNg.Views;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive;

namespace CloudSignerNg.ViewModels
{
	public class TrayViewModel : ViewModelBase, ITrayViewModel
	{
		#region Icons
		/// <summary>
		/// All icons load in the constructor, so the state switch only picks among icons that
		/// already exist.
		/// </summary>
		private readonly WindowIcon _chmurka__icon;
		private readonly WindowIcon _chmurka_klepsydra_icon;
		private readonly WindowIcon _chmurka_podpis_icon;
		private readonly WindowIcon _chmurka_telefon_icon;
		private readonly WindowIcon _chmurka_X_icon;
		private readonly WindowIcon _chmurka_Xb_icon;
		#endregion

		/// <summary>
		/// Starts as the chmurka-klepsydra icon, the one mapped to Starting, until AppState is
		/// first set.
		/// </summary>
		private WindowIcon _icon;
		private CloudSignerState _state;
		private string _toolTip = "";

		public TrayViewModel()
		{
			// Exit does anything only under the classic desktop lifetime.
			ExitCommand = ReactiveCommand.Create(() =>
			{
				if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
					lifetime.Shutdown();
			});

			// These page names go to MainWindowViewModel.ChangePageCommand and must match the
			// names it accepts.
			AboutCommand = ReactiveCommand.Create(() => ShowOrCreateMainWindow("About"));
			SettingsCommand = ReactiveCommand.Create(() => ShowOrCreateMainWindow("Configuration"));
			CertificatesCommand = ReactiveCommand.Create(() => ShowOrCreateMainWindow("Certificates"));
			KeysCommand = ReactiveCommand.Create(() => ShowOrCreateMainWindow("Keys"));
			TestCommand = ReactiveCommand.Create(() => OnTest());

			// Load icons
			_chmurka__icon = LoadIconFromAssets("chmurka-_");
			_chmurka_klepsydra_icon = LoadIconFromAssets("chmurka-klepsydra");
			_chmurka_podpis_icon = LoadIconFromAssets("chmurka-podpis");
			_chmurka_telefon_icon = LoadIconFromAssets("chmurka-telefon");
			_chmurka_X_icon = LoadIconFromAssets("chmurka-X");
			_chmurka_Xb_icon = LoadIconFromAssets("chmurka-Xb");
			_icon = _chmurka_klepsydra_icon;
		}

		public ReactiveCommand<Unit, Unit> ExitCommand { get; }
		public ReactiveCommand<Unit, Unit> AboutCommand { get; }
		public ReactiveCommand<Unit, Unit> CertificatesCommand { get; }
		public ReactiveCommand<Unit, Unit> KeysCommand { get; }
		public ReactiveCommand<Unit, Unit> SettingsCommand { get; }
		public ReactiveCommand<Unit, Unit> TestCommand { get; }
		public WindowIcon Icon
		{
			get => _icon;
			set
			{
				this.RaiseAndSetIfChanged(ref _icon, value);
			}
		}

		public string ToolTip
		{
			get => _toolTip;
			set { this.RaiseAndSetIfChanged(ref _toolTip, value); }
		}

		public CloudSignerState AppState
		{
			get => _state;
			set
			{
				// RaiseAndSetIfChanged only notifies on a real change, but UpdateState runs on
				// every set, even with the same state.
				this.RaiseAndSetIfChanged(ref _state, value);
				UpdateState();
			}
		}

		#region Private methods

		private static void ShowOrCreateMainWindow(string pageName)
		{
			if (Application.Current == null)
				return;

			if (Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
			{
				Window? win = lifetime.Windows.Where(v => v is MainWindow).FirstOrDefault();
				if (win != null)
				{
					// SwitchPage reads the page model from lifetime.MainWindow, so the found
					// window must become MainWindow first.
					lifetime.MainWindow = win;
					// Turning Topmost on and then off raises the window above others without
					// leaving it pinned there.
					win.Topmost = true;
					win.Activate();
					win.Topmost = false;

					SwitchPage(pageName);
					return;
				}

				IMainModel? mainModel = ServicesRegistry.ServiceProvider.GetService<IMainModel>();
				if (mainModel != null)
				{
					// OnShow runs before the window exists. If IMainModel is not registered, no
					// window opens.
					mainModel.OnShow();

					win = new MainWindow()
					{
						DataContext = mainModel
					};

					lifetime.MainWindow = win;
					win.WindowStartupLocation = WindowStartupLocation.CenterScreen;

					// The page changes only if the IMainModel instance is a MainWindowViewModel,
					// because SwitchPage checks that exact type.
					SwitchPage(pageName);

					win.Show();
				}
			}
		}

		// go to selected page
		private static void SwitchPage(string pageName)
		{
			Application? app = Application.Current;
			if (app == null)
				return;

			if (app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
			{
				if (lifetime?.MainWindow?.DataContext is MainWindowViewModel mainWindowModel)
				{
					// Execute returns a cold observable; Subscribe is what actually runs the
					// command.
					mainWindowModel.ChangePageCommand.Execute(pageName).Subscribe();
				}
			}
		}

		public static void OnTest()
		{
			if (Application.Current == null)
				return;

			if (Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
			{
				Window? win = lifetime.Windows.Where(v => v is SignatureWindow).FirstOrDefault();
				if (win != null)
				{
					lifetime.MainWindow = win;
					win.Activate();
					return;
				}

				// A missing service leaves the new window with a null DataContext.
				var signTransactionWindowViewModel = ServicesRegistry.ServiceProvider.GetService<ISignTransactionWindowViewModel>();
				win = new SignatureWindow()
				{
					DataContext = signTransactionWindowViewModel
				};
				lifetime.MainWindow = win;
				win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
				win.Show();
			}
		}

		private void UpdateState()
		{
			// The localized text is a format string with "mSzafir" placed at {0}. A missing key
			// gives the language:key fallback, which has no placeholder.
			string notAvailable = String.Format(Localizer.Localizer.Instance["TrayViewModel_ProviderNotAvailable"], "mSzafir");
			// Only ProviderDisconnected shows the localized message; every other state shows
			// "CloudSigner".
			ToolTip = _state == CloudSignerState.ProviderDisconnected ? notAvailable : "CloudSigner";

			Icon = TranslateState(_state);
		}

		private WindowIcon TranslateState(CloudSignerState state)
		{
			// Unknown and any unlisted value share the chmurka-Xb icon with ProviderDisconnected.
			return state switch
			{
				CloudSignerState.Normal => _chmurka_podpis_icon,
				CloudSignerState.Disconnected => _chmurka_X_icon,
				CloudSignerState.ProviderDisconnected => _chmurka_Xb_icon,
				CloudSignerState.Starting => _chmurka_klepsydra_icon,
				CloudSignerState.AttentionRequired => _chmurka__icon,
				CloudSignerState.ConfirmationRequired => _chmurka_telefon_icon,
				CloudSignerState.Unknown => _chmurka_Xb_icon,
				_ => _chmurka_Xb_icon,
			};
		}

		private static WindowIcon LoadIconFromAssets(string iconName)
		{
			var uri = new Uri($"avares://CloudSignerNg/Assets/{iconName}.ico");
			return new WindowIcon(new Bitmap(AssetLoader.Open(uri)));
		}
		#endregion
	}
}
