/*
 * Code-behind that keeps keyboard focus on the ott input and runs the view model's card
 * synchronization command when entry there completes. Focus returns to the input on load and after
 * the combo box drop-down closes.
 */
using System;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CloudSigner.Configuration;
using CloudSignerNg.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using UiControlsNg;

namespace CloudSignerNg.Views;

public partial class SynchronizeCardView : UserControl
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public SynchronizeCardView()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        ott.Focus();
    }

    private async void ottInput_OnComplete(object? sender, OttCompleteEventArgs e)
    {
        switch (sender)
        {
            case OttInput ottInput:
                {
                    // Without a SynchronizeCardViewModel as DataContext there is no command to
                    // run, so the event is ignored.
                    if (DataContext is not SynchronizeCardViewModel viewModel)
                        return;
                    // The config is looked up at each completion; if it is missing, the error is
                    // logged and nothing runs.
                    var cfg = ServicesRegistry.ServiceProvider.GetService<ICloudSignerConfig>();
                    if (cfg == null)
                    {
                        Logger.Error("No provider available ICloudSignerConfig!");
                        return;
                    }
                    // Completion runs the command only when auto-accept is on or completion came
                    // with Enter.
                    if (cfg.Settings.AutoAcceptOTT || e.Enter)
                        // execute command
                        await viewModel.SynchronizeCardCommand.Execute();
                    break;
                }
        }
    }

    private void ComboBox_DropDownClosed(object? sender, EventArgs e)
    {
        ott.Focus();
    }
}
