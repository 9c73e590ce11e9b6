/*
 * Presents one card's details: label, serial number and provider name as key/value rows, whether
 * the card is virtually inserted, and whether its sync status calls for synchronization. Data
 * enters through Update, which is reached from OnShow (using the main model's selected card) or
 * from OnCardSelected. Update swaps the passed card for the matching card in the current
 * repository snapshot, and that stored card is the state every command acts on. Commands toggle
 * insertion, confirm and delete the card, open the synchronization view, or rename the card
 * through a dialog closing handler. Services are resolved from ServicesRegistry on each call, and
 * a missing service makes the action log a warning and stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Controls;
using CloudSigner.DataModel;
using DialogHostAvalonia;
using CloudSignerNg.Interfaces;
using CloudSignerNg.Localizer;
using CloudSignerNg.Models;
using CloudSignerNg.Util;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using ReactiveUI;
using INavigation = CloudSignerNg.Interfaces.INavigation;

namespace CloudSignerNg.ViewModels;

public class CardViewModel : ViewModelBase, ICardViewModel
{
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Card last loaded by Update. It is null before any update or after OnShow finds no selection,
    /// and every command returns early while it is null.
    /// </summary>
    private Card? _card;
    private bool _cardInserted;
    private bool _needsSynchronization;
    private System.Collections.ObjectModel.ObservableCollection<KeyValue> _properties = new();

    public CardViewModel()
    {
        ToggleCardCommand = ReactiveCommand.Create(() => { ToggleCard(); });
        DeleteCardCommand = ReactiveCommand.Create(() => { DeleteCard(); });
        SynchronizeCardCommand = ReactiveCommand.Create(() => { SynchronizeCard(); });
        // Runs when the rename dialog closes. The dialog parameter is taken as the new label only
        // if it is a string, so closing with no parameter or any other type leaves the label
        // alone. The label is written onto the stored card object before the context is asked to
        // persist it.
        ChangeCardNameClossingCommand += async (_, eventArgs) =>
        {
            var input = eventArgs.Parameter as string;
            if (input is not null && _card is not null)
            {
                var context = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
                if (context is not null)
                {
                    _card.Label = input;
                    context.UpdateCardLabel(_card);
                }
                else
                {
                    Logger.Warn("No CloudSignerContext available!");
                }
            }
        };

        Properties = new System.Collections.ObjectModel.ObservableCollection<KeyValue>();

        this.RaisePropertyChanged(nameof(Card));
    }

    /// <summary>
    /// Returns without touching any state when no context is registered. Otherwise it builds a new
    /// properties collection and assigns it whole, so the view sees one collection replacement
    /// rather than item edits.
    /// </summary>
    public void Update(Card card)
    {
        var context = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
        if (context is null)
        {
            Logger.Warn("CloudSignerContext is not available!");
            return;
        }

        var snapshot = context.GetRepoSnapshot();
        // Prefers the snapshot's copy with the same NodePath and falls back to the passed card
        // when the snapshot lacks it.
        _card       = EnsureUpToDate(card, snapshot);
        // The provider is matched by NodePath against the card's Provider. When nothing matches,
        // the type row shows an empty string.
        var provider = snapshot.Providers.Where(v => v.NodePath.CompareTo(_card.Provider) == 0).FirstOrDefault();
        var properties = new System.Collections.ObjectModel.ObservableCollection<KeyValue>
        {
            new (){ Key = Localizer.Localizer.Instance["CardViewModel_CardLabel"], Value = _card.Label },
            new (){ Key = Localizer.Localizer.Instance["CardViewModel_CardSn"], Value = _card.SerialNumber },
            new (){ Key = Localizer.Localizer.Instance["CardViewModel_CardType"], Value = provider?.Name ?? "" }
        };
        Properties = properties;

        CardInserted = context.IsVirtualCardInserted(_card);
        // This reads the refreshed _card, so the flag follows the repository; only the two
        // changed-data errors count as needing synchronization.
        NeedsSynchronization = _card.SyncStatus == SyncStatus.SyncError_CardChanged || _card.SyncStatus == SyncStatus.SyncError_DataBlockChanged;
        // Card is a read-only wrapper over the field, so its change notification has to be raised
        // by hand here.
        this.RaisePropertyChanged(nameof(Card));
    }

    public System.Collections.ObjectModel.ObservableCollection<KeyValue> Properties
    {
        get => _properties;
        set => this.RaiseAndSetIfChanged(ref _properties, value);
    }

    public Card? Card => _card;

    public bool CardInserted
    {
        get => _cardInserted;
        set => this.RaiseAndSetIfChanged(ref _cardInserted, value);
    }

    public bool NeedsSynchronization
    {
        get => _needsSynchronization;
        set => this.RaiseAndSetIfChanged(ref _needsSynchronization, value);
    }

    public ReactiveCommand<Unit, Unit> ToggleCardCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteCardCommand { get; }
    public ReactiveCommand<Unit, Unit> SynchronizeCardCommand { get; }
    public DialogClosingEventHandler ChangeCardNameClossingCommand { get; private set; }

    /// <summary>
    /// Asks for confirmation with custom buttons. The result is the clicked button's name, so
    /// closing the window or choosing the other button deletes nothing. Deletion goes by NodePath,
    /// and the stored card is kept afterwards.
    /// </summary>
    private async void DeleteCard()
    {
        if (_card is null)
        {
            return;
        }

        var yesBtn      = Localizer.Localizer.Instance["CardViewModel_DeleteCard_Yes"];
        var noBtn       = Localizer.Localizer.Instance["CardViewModel_DeleteCard_No"];
        var messageBox  = new MessageBoxCustomParams
        {
            ButtonDefinitions = new List<ButtonDefinition> { new () { Name = yesBtn }, new () { Name = noBtn } },
            ContentTitle      = Localizer.Localizer.Instance["CardViewModel_Warning"],
            ContentMessage    = Localizer.Localizer.Instance["CardViewModel_DeleteCard"] + ": " + _card.Label + "?",
            Icon              = Icon.Warning,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize         = false,
            MaxWidth          = 500,
            MaxHeight         = 800,
            SizeToContent     = SizeToContent.WidthAndHeight,
            ShowInCenter      = true,
            Topmost           = false
        };
        var result      = await MessageBoxManager.GetMessageBoxCustom(messageBox).ShowWindowAsync();
        // The comparison is against the same localized text used to label the yes button, so the
        // two stay in step whatever the language.
        if (result is not null && result.CompareTo(yesBtn) == 0)
        {
            var context = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
            if (context is not null)
            {
                context.DeleteCard(_card.NodePath);
            }
            else
            {
                Logger.Warn("No ICloudSignerContext available!");
            }
        }
    }

    /// <summary>
    /// After flipping the insertion, the flag is read back from the context instead of being
    /// negated, so the display follows what the context reports.
    /// </summary>
    private void ToggleCard()
    {
        if (_card is null)
        {
            return;
        }

        var context = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
        if (context is null)
        {
            Logger.Warn("No CloudSignerContext available!");
            return;
        }

        context.InsertRemoveVirtualCard(_card);
        CardInserted = context.IsVirtualCardInserted(_card);
    }

    /// <summary>
    /// Only switches to the view named "SynchronizeCard". No card is handed over here.
    /// </summary>
    private void SynchronizeCard()
    {
        if (_card is null)
        {
            return;
        }

        var navigation = ServicesRegistry.ServiceProvider.GetService<INavigation>();
        if (navigation is null)
        {
            Logger.Warn("No navigation service available!");
            return;
        }

        navigation.ChangeView("SynchronizeCard");
    }

    /// <summary>
    /// Linear search of the snapshot by NodePath. For example, if the snapshot holds an updated
    /// copy with the same path, that copy's label and sync status win over the passed object.
    /// </summary>
    private static Card EnsureUpToDate(Card card, RepoSnapshot snapshot)
    {
        var current = snapshot.Cards.Where(v => v.NodePath.CompareTo(card.NodePath) == 0).FirstOrDefault();
        return current ?? card;
    }

    /// <summary>
    /// With no selected card, only the stored card is reset and announced. Properties and the two
    /// flags keep their previous values.
    /// </summary>
    public void OnShow()
    {
        var main = ServicesRegistry.ServiceProvider.GetService<IMainModel>();
        if (main is null)
        {
            Logger.Warn("No main view model available!");
            return;
        }

        var selectedCard = main.GetSelectedCard();
        if (selectedCard is null)
        {
            _card = null;
            this.RaisePropertyChanged(nameof(Card));
            return;
        }

        Update(selectedCard.Card);
    }

    public void OnCardSelected(ICarouselCardViewModel cardModel)
    {
        Update(cardModel.Card);
    }

    /// <summary>
    /// Certificate and key selection do not affect this view, so both handlers are empty.
    /// </summary>
    public void OnCertificateSelected(ICertificateViewModel certificateModel)
    {
    }

    public void OnKeySelected(IKeyViewModel keyModel)
    {
    }

    /// <summary>
    /// Resets the insertion flag and the rows. The stored card and NeedsSynchronization are left as
    /// they are.
    /// </summary>
    public void Clear()
    {
        CardInserted = false;
        Properties   = new System.Collections.ObjectModel.ObservableCollection<KeyValue>();
    }
}
