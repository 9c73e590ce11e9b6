/*
 * Keeps the key list for the card selected in IMainModel. It builds one KeyViewModel per key of
 * that card whenever a card is selected or the page is shown. After each rebuild it restores the
 * key that ICacheService remembers for the card, and otherwise selects the first key. The Selected
 * flag of each item is kept in step with the list's own Selected property.
 * NavigateCertificateCommand stores a certificate id in the cache for the current card and
 * switches navigation to the certificates view. Services are resolved only when needed, and when
 * one is missing the step simply returns.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using CloudSigner.DataModel;
using CloudSignerNg.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using ReactiveUI;
using RepoNode = CloudSigner.DataModel.RepoNode;

namespace CloudSignerNg.ViewModels
{
    public class KeysViewModel : ViewModelBase, IKeysViewModel
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        private KeyViewModel? _selected;
        private ObservableCollection<KeyViewModel> _keys = new ObservableCollection<KeyViewModel>();
        
        public KeysViewModel()
        {
            // The view supplies the certificate id as the command parameter.
            NavigateCertificateCommand = ReactiveCommand.Create<string>(NavigateCertificate);
        }
        
        public ObservableCollection<KeyViewModel> Keys
        {
            get => _keys;
            set => this.RaiseAndSetIfChanged(ref _keys, value);
        }

        public KeyViewModel? Selected
        {
            get => _selected;
            set => this.RaiseAndSetIfChanged(ref _selected, value);
        }

        public ReactiveCommand<string, Unit> NavigateCertificateCommand { get; }

        /// <summary>
        /// Example: a card with three keys whose cached key id matches the second key gets that key
        /// selected; with no cached id, or an id that matches nothing, the first key is selected.
        /// </summary>
        public void Update(ICarouselCardViewModel cardModel)
        {
            try
            {
                var dataList = new ObservableCollection<KeyViewModel>();
                // When the card has no keys, the list is emptied and nothing is selected.
                if (cardModel.Card.Keys != null)
                {
                    foreach (var key in cardModel.Card.Keys)
                    {
                        dataList.Add(new KeyViewModel(key));
                    }
                }

                // Keys must be replaced before FindSelectedKeyByCache runs, because the lookup
                // searches Keys, not dataList.
                Keys = dataList;

                if (dataList.Count > 0)
                {
                    var item = FindSelectedKeyByCache();
                    OnKeySelected(item == null ? dataList[0] : item);
                }
                else
                {
                    Selected = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "On update certificates");
            }
        }
        
        /// <summary>
        /// Reads the selected card from IMainModel rather than from the card passed to Update, and
        /// compares the cached key id against each item's Id.
        /// </summary>
        private KeyViewModel? FindSelectedKeyByCache()
        {
            var mainModel = ServicesRegistry.ServiceProvider.GetService<IMainModel>();
            if( mainModel == null)
            {
                return null;
            }
            var selectedCard = mainModel.GetSelectedCard();
            if (selectedCard != null)
            {
                var cacheService = ServicesRegistry.ServiceProvider.GetService<ICacheService>();
                if( cacheService == null)
                {
                    return null;
                }
                var keyId = cacheService.GetSelectedKeyId(selectedCard.Card.NodePath);
                if (string.IsNullOrEmpty(keyId))
                {
                    return null;
                }
                foreach (var data in Keys)
                {
                    if (data.Id.CompareTo(keyId) == 0)
                    {
                        return data;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Items are matched by reference; if keyModel is not one of the current items, every flag
        /// is cleared and Selected keeps its previous value.
        /// </summary>
        public void OnKeySelected(IKeyViewModel keyModel)
        {
            foreach (var model in Keys)
            {
                model.Selected = (model == keyModel);
                if (model == keyModel)
                {
                    Selected = model;
                }
            }
        }
        
        public void Clear()
        {
            Keys = new ObservableCollection<KeyViewModel>();
            // Unlike Update on a card with no keys, which sets null, Selected here becomes an
            // empty KeyViewModel.
            Selected = new KeyViewModel();
        }

        public void OnCardSelected(ICarouselCardViewModel cardModel)
        {
            Update(cardModel);
        }

        /// <summary>
        /// Certificate selections need no reaction in the key list; they are only logged as a
        /// warning.
        /// </summary>
        public void OnCertificateSelected(ICertificateViewModel certificateModel)
        {
            Logger.Warn("Not implemented handler: OnCertificateSelected");
        }

        /// <summary>
        /// Rebuilds the list from the main model's selected card; with no main model or no selected
        /// card, the current list stays.
        /// </summary>
        public void OnShow()
        {
            var mainModel = ServicesRegistry.ServiceProvider.GetService<IMainModel>();
            if( mainModel == null)
            {
                return;
            }
            var selectedCard = mainModel.GetSelectedCard();
            if (selectedCard != null)
            {
                Update(selectedCard);
            }
        }

        /// <summary>
        /// The id is stored under the card's NodePath, the same key FindSelectedKeyByCache uses for
        /// the remembered key id, before the view switches to "Certificates".
        /// </summary>
        private void NavigateCertificate(string certificateId)
        {
            var cacheService = ServicesRegistry.ServiceProvider.GetService<ICacheService>();
            var mainModel = ServicesRegistry.ServiceProvider.GetService<IMainModel>();
            var navigation = ServicesRegistry.ServiceProvider.GetService<INavigation>();
            if( mainModel == null || navigation == null || cacheService == null)
            {
                return;
            }
            var selectedCard = mainModel?.GetSelectedCard();
            if (selectedCard != null)
            {
                cacheService.SelectCertificate(selectedCard.Card.NodePath, certificateId);
                navigation.ChangeView("Certificates");
            }
        }
    }
}
