/*
 * Guards how the transaction-signing window closes and commits. When it is bound to a
 * SignTransactionWindowViewModel, the window gives that view model a close callback. A close
 * started by the user is blocked with a warning while the transaction waits for action in the
 * mobile app. Otherwise such a close cancels the transaction. Finished one-time-token input
 * commits the transaction if configuration auto-accepts or Enter was pressed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using CloudSigner.Configuration;
using CloudSignerNg.Localizer;
using CloudSignerNg.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using UiControlsNg;

namespace CloudSignerNg.Views;

public partial class SignatureWindow : Window
{
	public SignatureWindow()
	{
		this.InitializeComponent();
	}
	/// <summary>
	/// Set only by InternalClose, so that OnClosing skips its guard for closes the view model asks
	/// for.
	/// </summary>
	private bool _internalClose = false;

	protected override void OnDataContextChanged(EventArgs e)
	{
		base.OnDataContextChanged(e);

		// The view model closes the window through this callback, which bypasses the cancel and
		// warning logic in OnClosing.
		if (DataContext is SignTransactionWindowViewModel vm)
			vm.InternalCloseAction = InternalClose;
	}

	protected override void OnClosing(WindowClosingEventArgs e)
	{
		if (_internalClose)
		{
			base.OnClosing(e);
			return;
		}

		if (DataContext is SignTransactionWindowViewModel vm)
		{
			if (vm.State == CloudSigner.DataModel.State.WaitingForUserAction)
			{
				var box = MsBox.Avalonia.MessageBoxManager
					.GetMessageBoxStandard(CloudSignerNg.Localizer.Localizer.Instance["SignatureWindow_Warning"], CloudSignerNg.Localizer.Localizer.Instance["SignatureWindow_CancelTransactionInMobileApp"],
						MsBox.Avalonia.Enums.ButtonEnum.Ok,
						MsBox.Avalonia.Enums.Icon.Warning,
						windowStartupLocation: WindowStartupLocation.CenterScreen);

				// The dialog is not awaited, so the close is cancelled at once below while the
				// warning is still showing.
				box.ShowWindowDialogAsync(this);

				e.Cancel = true;
				return;
			}

			// Returns without setting e.Cancel, so the close goes ahead after cancellation is
			// requested.
			vm.CancelTransaction();
			return;
		}

		base.OnClosing(e);
	}

	protected void InternalClose()
	{
		_internalClose = true;
		this.Close();
	}
	
	private async void ottInput_OnComplete(object? sender, OttCompleteEventArgs e)
	{
		if(sender is not OttInput)
			return;

		if(this.DataContext is not SignTransactionWindowViewModel vm)
			return;
		
		var config = ServicesRegistry.ServiceProvider.GetService<ICloudSignerConfig>();
		// If the config service is not registered, nothing is committed, even when Enter was
		// pressed.
		if (config is not null && (config.Settings.AutoAcceptOTT || e.Enter))
		{
			await vm.CommitTransactionCommand.Execute();
		}
	}
}
