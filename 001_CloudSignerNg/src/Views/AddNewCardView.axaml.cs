/*
 * Hosts the add-card form: when loaded it preselects the first provider and focuses the
 * one-time-token input. When that input completes, it reads the registered configuration and runs
 * the view model's create-card command if auto-accept is on or Enter ended the input. Closing the
 * provider drop-down puts focus back on the token input.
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

public partial class AddNewCardView : UserControl
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    public AddNewCardView()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Index 0 makes the first listed provider the default choice.
        providers.SelectedIndex = 0;

        ott.Focus();
    }


    private async void ottInput_OnComplete(object? sender, OttCompleteEventArgs e)
    {
        if (sender is not OttInput)
            return;

        var viewModel = DataContext as AddNewCardViewModel;
        if (viewModel == null)
            return;

        var config = ServicesRegistry
            .ServiceProvider
            .GetService<ICloudSignerConfig>();

        // Without a registered configuration, completion is only logged and no card is created,
        // even if Enter was pressed.
        if (config == null)
        {
            Logger.Error("No provider available ICloudSignerConfig!");
        }
        else if (config.Settings.AutoAcceptOTT || e.Enter)
        {
            await viewModel.CreateCardCommand.Execute();
        }
    }
    
    private void ComboBox_DropDownClosed(object? sender, EventArgs e)
    {
        // Returns typing focus to the token field after a provider is picked.
        ott.Focus();
    }
}
