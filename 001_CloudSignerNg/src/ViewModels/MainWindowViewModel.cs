/*
 * Holds the main window's state. It picks the page to show by resolving keyed IPageViewModel
 * services from ServicesRegistry.ServiceProvider, and it keeps the carousel's card view models in
 * step with repository snapshots. Selection, certificate, key and repository-change events are
 * forwarded to the current page and to the card items. Which card is selected lives in
 * ICacheService, keyed by node path, not in this class; EnsureSelection reads it back and falls
 * back to the first card. Refresh paths call UpdateCards, then EnsureSelection, then
 * EnsureAddNewCardsIsIn, so the add-card item ends up last in the list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CloudSigner.DataModel;
using CloudSignerNg.Interfaces;
using CloudSignerNg.Models;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using ReactiveUI;

namespace CloudSignerNg.ViewModels;

public class MainWindowViewModel : ViewModelBase, INavigation, IUiEvents, IMainModel, IViewModel, IRepoChangedNotification
{
    /// <summary>
    /// Written only through the CurrentPage setter, so the four Is...Selected flags always match
    /// it.
    /// </summary>
    private IPageViewModel _currentPage;

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private bool _isAboutViewSelected;
    private bool _isConfigurationViewSelected;
    private bool _isCertificatesViewSelected;
    private bool _isKeysViewSelected;
    private ObservableCollection<BaseCarouselCardViewModel> _cards = new();

    public MainWindowViewModel()
    {
        // GetKeyedService returns null when nothing is registered under the key; the setter then
        // leaves all four flags false.
        CurrentPage = ServicesRegistry.ServiceProvider.GetKeyedService<IPageViewModel>("About");
        // The command's string parameter is used directly as the service key for the page to show.
        ChangePageCommand = ReactiveCommand.Create<string>(ChangeView);

        // nothing to show at start. data are not ready yet
        Cards = new ObservableCollection<BaseCarouselCardViewModel>();
        // add proxy object as service instance
        ServicesRegistry.ServiceProvider.GetService<INavigation>()?.InjectProxy(this);
        // The null-conditional calls skip registration silently when either service is absent;
        // once registered, those services forward their calls to this instance.
        ServicesRegistry.ServiceProvider.GetService<IRepoChangedNotification>()?.InjectProxy(this);
    }

    public IPageViewModel CurrentPage
    {
        get => _currentPage;
        private set
        {
            this.RaiseAndSetIfChanged(ref _currentPage, value);
            // Every set recomputes all flags from the new page's interfaces, even when
            // RaiseAndSetIfChanged finds the value unchanged. A page implementing several of these
            // interfaces sets several flags.
            IsAboutViewSelected = _currentPage is IAboutViewModel;
            IsConfigurationViewSelected = _currentPage is IConfigurationViewModel;
            IsCertificatesViewSelected = _currentPage is ICertificatesViewModel;
            IsKeysViewSelected = _currentPage is IKeysViewModel;
        }
    }

    public bool IsAboutViewSelected
    {
        get => _isAboutViewSelected;
        private set { this.RaiseAndSetIfChanged(ref _isAboutViewSelected, value); }
    }

    public bool IsConfigurationViewSelected
    {
        get => _isConfigurationViewSelected;
        private set { this.RaiseAndSetIfChanged(ref _isConfigurationViewSelected, value); }
    }


    public bool IsCertificatesViewSelected
    {
        get => _isCertificatesViewSelected;
        private set { this.RaiseAndSetIfChanged(ref _isCertificatesViewSelected, value); }
    }

    public bool IsKeysViewSelected
    {
        get => _isKeysViewSelected;
        private set { this.RaiseAndSetIfChanged(ref _isKeysViewSelected, value); }
    }


    /// <summary>
    /// Cards view model
    /// </summary>
    public ObservableCollection<BaseCarouselCardViewModel> Cards
    {
        get => _cards;
        // UpdateCards assigns a whole new collection here rather than editing the old one, so the
        // property change is what tells bindings to switch instances.
        set { this.RaiseAndSetIfChanged(ref _cards, value); }
    }

    public ReactiveCommand<string, Unit> ChangePageCommand { get; }

    /// <summary>
    ///  Handler forwarded from add new card view to add new card to the repository
    /// </summary>
    public void OnAddNewVirtualCard()
    {
        // Only navigates: ChangeView resolves the "AddNewCard" page and calls its OnShow.
        ChangeView("AddNewCard");
    }

    /// <summary>
    /// On connected with repository
    /// </summary>
    public void OnConnected()
    {
        try
        {
            var cloudSignerContext = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
            // Returning here also skips EnsureAddNewCardsIsIn, whereas an exception is caught and
            // still reaches it.
            if (cloudSignerContext == null)
            {
                return;
            }

            var snapshot = new RepoSnapshot(cloudSignerContext);
            UpdateCards(snapshot);
            EnsureSelection();
        }
        catch (Exception e)
        {
            Logger.Error(e, "OnConnected handling error!");
        }

        // Runs after the catch, so the add-card item is present even when the card update throws.
        EnsureAddNewCardsIsIn();
    }

    public void OnReloadProviders()
    {
        var cloudSignerContext = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
        if (cloudSignerContext == null)
        {
            return;
        }

        var snapshot = new RepoSnapshot(cloudSignerContext);
    }

    public void OnReloadReaders()
    {
    }

    public void OnCardSelected(ICarouselCardViewModel cardModel)
    {
        // update cache service
        var cacheService = ServicesRegistry.ServiceProvider.GetService<ICacheService>();
        if (cacheService == null)
        {
            return;
        }

        // The cache is the source of truth that IsCardSelected, GetSelectedCard and
        // EnsureSelection read back.
        cacheService.SelectCard(cardModel.Card.NodePath);
        foreach (var item in _cards)
        {
            if (item is ICarouselCardViewModel page)
            {
                // Interface operands compare by reference, so only the exact view model instance
                // passed in becomes Selected.
                page.Selected = page == cardModel;
            }
        }

        // The Card page is resolved and shown before it receives the selection, so OnShow runs
        // ahead of OnCardSelected.
        ChangeView("Card");
        if (CurrentPage is IUiEvents eventTargetPage)
        {
            eventTargetPage.OnCardSelected(cardModel);
        }
    }
    
    public void OnCertificateSelected(ICertificateViewModel certificateModel)
    {
        // Dropped when another page is current; the same holds for key selection below.
        if (CurrentPage is ICertificatesViewModel c)
        {
            c.OnCertificateSelected(certificateModel);
        }
    }

    public void OnKeySelected(IKeyViewModel keyModel)
    {
        if (CurrentPage is IKeysViewModel k)
        {
            k.OnKeySelected(keyModel);
        }
    }

    public bool IsCardSelected(ICarouselCardViewModel cardModel)
    {
        var cacheService = ServicesRegistry.ServiceProvider.GetService<ICacheService>();
        if (cacheService == null)
        {
            return false;
        }

        return cacheService.IsCardSelected(cardModel.Card.NodePath);
    }

    public ICarouselCardViewModel? GetSelectedCard()
    {
        var cacheService = ServicesRegistry.ServiceProvider.GetService<ICacheService>();
        if (cacheService == null)
            return null;
        // Returns the first card in list order whose node path the cache marks selected. Returns
        // null when there is no cache service or no match.
        foreach (var v in _cards)
        {
            if (v is ICarouselCardViewModel { } pageModel)
            {
                if (cacheService.IsCardSelected(pageModel.Card.NodePath))
                {
                    return pageModel;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Cards page shown
    /// </summary>
    public void OnCardsView()
    {
        CurrentPage = ServicesRegistry.ServiceProvider.GetKeyedService<IPageViewModel>("Card");
        EnsureSelection();
        EnsureAddNewCardsIsIn();
    }

    /// <summary>
    /// Repository changed - update UI
    /// </summary>
    public void OnRepoChanged(RepositoryChange change, RepoNodeBranch branch, RepoSnapshot snapshot)
    {
        // Only the Cards branch rebuilds the list. Every change, from any branch, is then
        // forwarded to the card items and to the current page, so cards created by the rebuild
        // receive it too.
        if (branch == RepoNodeBranch.Cards)
        {
            UpdateCards(snapshot);
            EnsureSelection();
            EnsureAddNewCardsIsIn();
        }

        foreach (var page in _cards)
        {
            if (page is IRepoChangedNotification proxy)
            {
                proxy.OnRepoChanged(change, branch, snapshot);
            }
        }

        if (CurrentPage is IRepoChangedNotification currentPage)
        {
            currentPage.OnRepoChanged(change, branch, snapshot);
        }
    }

    /// <summary>
    /// Update card list
    /// </summary>
    private void UpdateCards(RepoSnapshot snapshot)
    {
        // remove none existing cards
        var addNewCard = Cards.OfType<IAddNewCardViewModel>().FirstOrDefault();

        // Existing view models whose node path is still in the snapshot are updated in place and
        // keep their order; others are dropped; snapshot cards not yet present get new view models
        // after them. Example: [A, B, +] with snapshot {B, C} becomes [B updated, C new, +].
        var newCards = new ObservableCollection<BaseCarouselCardViewModel>();
        try
        {
            foreach (var page in _cards)
            {
                if (page is CarouselCardViewModel cardViewModel)
                {
                    
                    // Node paths are matched with CompareTo == 0 rather than Equals.
                    var existingCard = snapshot.Cards.Where(v => v.NodePath.CompareTo(cardViewModel.Card.NodePath) == 0)
                        .FirstOrDefault();
                    if (existingCard != null)
                    {
                        cardViewModel.Update(existingCard);
                        newCards.Add(page);
                    }
                }
            }

            // Add new cards
            foreach (var existingCard in snapshot.Cards)
            {
                bool exists = false;
                foreach (var page in newCards)
                {
                    if (page is CarouselCardViewModel cardViewModel)
                    {
                        if (cardViewModel.Card.NodePath.CompareTo(existingCard.NodePath) == 0)
                        {
                            exists = true;
                        }
                    }
                }

                if (!exists)
                {
                    newCards.Add(new CarouselCardViewModel(this, existingCard, snapshot));
                }
            }
        }
        catch (Exception e)
        {
            // The partly built list is still assigned below, so cards not reached before the
            // failure vanish until the next update.
            Logger.Error(e, "On update cards");
        }

        if (addNewCard != null)
        {
            // The cast always succeeds because the item came from Cards, whose elements are all
            // BaseCarouselCardViewModel.
            newCards.Add((BaseCarouselCardViewModel)addNewCard);
        }

        Cards = newCards;
    }

    /// <summary>
    /// Ensure that a add new cards item is available on the cards list
    /// </summary>
    private void EnsureAddNewCardsIsIn()
    {
        // Adds only when no item of this type exists, so repeated refreshes never duplicate it.
        var addNewCardCount = Cards.Where(v => v is CarouselAddCardViewModel).Count();
        if (addNewCardCount == 0)
        {
            Cards.Add(new CarouselAddCardViewModel(this));
            this.RaisePropertyChanged(nameof(Cards));
        }
    }

    /// <summary>
    /// Picks the card the cache marks selected, or the first list entry if it is a card, and
    /// selects it. With no card at all, it clears and re-shows the current page instead.
    /// </summary>
    private void EnsureSelection()
    {
        ICarouselCardViewModel? selectedCard = null;
        try
        {
            var cacheService = ServicesRegistry.ServiceProvider.GetService<ICacheService>();
            if (cacheService == null)
            {
                Logger.Warn("No ICacheService available!");
                return;
            }

            if (CurrentPage is IAddNewCardViewModel addNewCard)
            {
                // Leaving now keeps the user on the add-card page instead of switching to the Card
                // page mid-transaction.
                if (addNewCard.TransactionInProgress)
                {
                    return;
                }
            }

            if (Cards.Count(v => v is CarouselCardViewModel) > 0)
            {
                foreach (var card in Cards)
                {
                    if (card is ICarouselCardViewModel cardModel)
                    {
                        if (cacheService.IsCardSelected(cardModel.Card.NodePath))
                        {
                            // The loop does not break, so if the cache reports several paths
                            // selected, the last match wins.
                            selectedCard = cardModel;
                        }
                    }
                }

                if (selectedCard == null && Cards.Count > 0)
                {
                    // UpdateCards places real cards before the add-card item, so index 0 is a card
                    // whenever any exist.
                    if (Cards[0] is ICarouselCardViewModel cardModel)
                    {
                        selectedCard = cardModel;
                    }
                }

                if (selectedCard != null)
                {
                    OnCardSelected(selectedCard);
                }
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "On ensure selected card");
        }

        // The early returns above exit the method, so this block runs only after the try finishes
        // or throws.
        if (selectedCard == null)
        {
            var current = CurrentPage;
            if (current != null)
            {
                // Clear followed by OnShow resets the page when there is no card to display.
                current.Clear();
                current.OnShow();
            }
        }
        else
        {
            OnCardSelected(selectedCard);
        }
    }

    /// <summary>
    /// Shown
    /// </summary>
    public void OnShow()
    {
        try
        {
            var cloudSignerContext = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
            if (cloudSignerContext != null)
            {
                var repoSnapshot = new RepoSnapshot(cloudSignerContext);
                UpdateCards(repoSnapshot);
                EnsureSelection();
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "OnShow - update cards failed!");
        }

        EnsureAddNewCardsIsIn();
    }

    public void ChangeView(string viewName)
    {
        Logger.Debug("Change view to: " + viewName);
        // An unregistered view name yields null; the setter clears every flag and OnShow is
        // skipped.
        CurrentPage = ServicesRegistry.ServiceProvider.GetKeyedService<IPageViewModel>(viewName);
        CurrentPage?.OnShow();
    }

    public void InjectProxy(INavigation ni)
    {
        // not called as we are the last in avalonia loop!
        throw new NotImplementedException("InjectProxy");
    }

    public void InjectProxy(IRepoChangedNotification proxy)
    {
        // not called as we are the last in avalonia loop!
        throw new NotImplementedException("InjectProxy");
    }
}
