/*
 * Carousel tile for one card. It shows the card's label, a shortened serial number and the
 * provider name, plus flags for whether a reader holds the card and whether it needs
 * synchronization. IntUpdate fills all of these from a card and a repository snapshot, both at
 * construction and on Update, which fetches a fresh snapshot from the context. OnRepoChanged
 * refreshes only one flag per changed branch, so the text fields change only through Update.
 * Selecting the tile passes this instance to navigation.
 */
using System.Linq;
using System.Reactive;
using CloudSigner.DataModel;
using Microsoft.Extensions.DependencyInjection;
using CloudSignerNg.Interfaces;
using CloudSignerNg.Models;
using CloudSignerNg.Util;
using ReactiveUI;

namespace CloudSignerNg.ViewModels;

public class CarouselCardViewModel : BaseCarouselCardViewModel, ICarouselCardViewModel, IRepoChangedNotification
{
    private readonly INavigation _navigation;
    /// <summary>
    /// Both the insertion and the sync lookups match snapshot entries against this card's NodePath.
    /// </summary>
    private Card _card;

    private bool _selected;
    private bool _inserted;
    private bool _needsSynchronization;

    public string UserName { get; set => this.RaiseAndSetIfChanged(ref field, value); } = "";
    public string Hash { get; set => this.RaiseAndSetIfChanged(ref field, value); } = "";
    public string Provider { get; set => this.RaiseAndSetIfChanged(ref field, value); } = "";

    public CarouselCardViewModel(INavigation navigation, Card card, RepoSnapshot snapshot)
    {
        _navigation = navigation;
        _card       = card;
        _inserted   = false;

        IntUpdate(card, snapshot);
        
        Selected = false;
        CardSelectedCommand   = ReactiveCommand.Create(() => { _navigation.OnCardSelected(this); });
    }

    public Card Card
    {
        get => _card;
        set => this.RaiseAndSetIfChanged(ref _card, value);
    }

    public bool Selected
    {
        get => _selected;
        set => this.RaiseAndSetIfChanged(ref _selected, value);
    }

    public bool Inserted
    {
        get => _inserted;
        set => this.RaiseAndSetIfChanged(ref _inserted, value);
    }

    public bool NeedsSynchronization
    {
        get => _needsSynchronization;
        set => this.RaiseAndSetIfChanged(ref _needsSynchronization, value);
    }

    public ReactiveCommand<Unit, Unit> CardSelectedCommand { get; }

    /// <summary>
    /// If no context is registered or it yields no snapshot, the call is ignored and every field
    /// keeps its old value.
    /// </summary>
    public void Update(Card card)
    {
        var snapshot = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>()?.GetRepoSnapshot();
        if (snapshot is not null)
        {
            IntUpdate(card, snapshot);
        }
    }

    private void IntUpdate(Card card, RepoSnapshot snapshot)
    {
        Card     = card;
        UserName = card.Label;
        Hash = DataUtil.Shorten(card.SerialNumber, 4);
        var provider = snapshot.Providers.Where(v => v.NodePath.CompareTo(card.Provider) == 0).FirstOrDefault();
        Provider = provider?.Name ?? "";

        UpdateInsertion(snapshot);
        UpdateSynchronization(snapshot);
    }

    /// <summary>
    /// Reader changes touch only Inserted, and card changes touch only NeedsSynchronization.
    /// Changes on other branches are ignored.
    /// </summary>
    public void OnRepoChanged(RepositoryChange change, RepoNodeBranch branch, RepoSnapshot snapshot)
    {
        switch(branch)
        {
            default: break;
            case RepoNodeBranch.Readers: UpdateInsertion(snapshot); break;
            case RepoNodeBranch.Cards: UpdateSynchronization(snapshot); break;
        }
    }

    private void UpdateInsertion(RepoSnapshot snapshot)
    {
        // True when any reader in the snapshot refers to this card's NodePath.
        var reader = snapshot.Readers.Where(r => r.Card.CompareTo(_card.NodePath) == 0).FirstOrDefault();
        Inserted = reader is not null;
    }

    private void UpdateSynchronization(RepoSnapshot snapshot)
    {
        // A card missing from the snapshot counts as not needing synchronization. Only the two
        // changed-data statuses set the flag.
        var card = snapshot.Cards.Where(c => c.NodePath.CompareTo(_card.NodePath) == 0).FirstOrDefault();
        NeedsSynchronization = (card is not null &&  card.SyncStatus == SyncStatus.SyncError_CardChanged) ||
                               (card is not null && card.SyncStatus == SyncStatus.SyncError_DataBlockChanged);
    }

    /// <summary>
    /// Intentionally empty: the tile keeps no proxy.
    /// </summary>
    public void InjectProxy(IRepoChangedNotification proxy)
    {
    }
}
