/*
 * Drives a form that registers a new card with a selected provider and then follows its
 * synchronization until it ends. The form moves from initial, to ready once OttComplete is set
 * while a provider is selected, to in progress while _transaction is non-null, to done or failed
 * when OnRepoChanged sees a matching data transaction update. CreateCardCommand has two roles:
 * with no transaction held it writes the card node and starts the synchronization, with one held
 * it resets the form and navigates to the cards view. Initial, OttEnabled and ButtonEnabled are
 * derived from these states, so the state setters raise change notifications for them.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using CloudSigner.DataModel;
using CloudSignerNg.Interfaces;
using CloudSigner.RepoClient;
using CloudSignerNg.Localizer;
using CloudSignerNg.Models;
using CloudSignerNg.Util;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using Card = CloudSigner.DataModel.Card;
using Provider = CloudSigner.DataModel.Provider;

namespace CloudSignerNg.ViewModels
{
    public class AddNewCardViewModel : ViewModelBase, IAddNewCardViewModel, IRepoChangedNotification
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Changing it reruns OnSelectedProviderChanged, which decides whether the OTT code can be
        /// entered.
        /// </summary>
        private Provider _selectedProvider;
        private bool _ottComplete;
        private bool _readyToCommit;
        private bool _transactionDone;
        private bool _transactionError;
        private bool _buttonEnabled;
        /// <summary>
        /// Non-null from the moment CreateCard starts a synchronization; OnRepoChanged replaces it
        /// with each newer copy and clears it on cancellation.
        /// </summary>
        private DataTransaction _transaction;
        
        ObservableCollection<Provider> _providers = new ObservableCollection<Provider>();
        Card _card = new Card();
        string _ottCode = "";
        /// <summary>
        /// Whether the selected provider was found connected; OttEnabled combines it with the form
        /// state.
        /// </summary>
        bool _ottEnabled = true;
        string _label = "";
        string _serialNumber = "";
        string _errorMessage = "";

        public AddNewCardViewModel()
        {
            // Runs before the command exists, so a missing context leaves the form with its field
            // initializers and an empty provider list.
            Initialize();
            CreateCardCommand = ReactiveCommand.Create(CreateCard);
        }

        private void Initialize()
        {
            try
            {
                var context = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
                if (context == null)
                {
                    return;
                }

                // The first provider is preselected, which triggers the connection check in
                // OnSelectedProviderChanged.
                var providers = new ObservableCollection<Provider>(context.GetAllProviders());
                _card = new Card();
                Providers = providers;
                SelectedProvider = providers.FirstOrDefault();
                OttCode = "";
                ReadyToCommit = false;
                TransactionDone = false;
                TransactionError = false;
                // Resetting ReadyToCommit, TransactionDone and TransactionError in this order ends
                // with ButtonEnabled false, since the last setter computes false or false.
                ErrorMessage = "";
                Label = "";
                SerialNumber = "";
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error when initializing the add new card model!");
            }
        }

        /// <summary>
        /// Starts the synchronization on the first run and finishes the form on the next run while
        /// a transaction is held.
        /// </summary>
        private void CreateCard()
        {
            try
            {
                // A held transaction means the user is leaving the finished or running flow: the
                // transaction is dropped and, because TransactionInProgress has no backing field,
                // its dependents are notified by hand before the form is reset.
                if (_transaction != null)
                {
                    _transaction = null;
                    this.RaisePropertyChanged(nameof(Initial));
                    this.RaisePropertyChanged(nameof(OttEnabled));
                    this.RaisePropertyChanged(nameof(TransactionInProgress));
                    Initialize();
                    
                    var navigation = ServicesRegistry.ServiceProvider.GetService<INavigation>();
                    if (navigation == null)
                    {
                        return;
                    }

                    navigation.OnCardsView();
                    return;
                }
                
                var context = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
                // Without a context a random GUID serves as the id, though nothing is then written
                // to the repository.
                string cardId = context?.GenerateNewId("/cards") ?? Guid.NewGuid().ToString();

                // The new card starts initialized with a placeholder label and is flagged as still
                // needing configuration until the synchronization fills it in.
                _card.Lcs = Lcs.Initialized;
                _card.Label = Localizer.Localizer.Instance["AddNewCardView_NewCardLabel"];
                _card.SyncStatus = SyncStatus.ConfigurationNeeded;
                _card.AccountData = new AccountData()
                {
                    AccountId = "0"
                };

                // The card node is only written once a provider is selected; otherwise the command
                // returns without creating anything.
                if (Providers.Count == 0 || SelectedProvider == null)
                {
                    return;
                }
                _card.Provider = SelectedProvider.NodePath;

                // Example: an id of abc gives the node path /cards/abc, which is also stored on
                // the card so the transaction and later snapshots can be matched against it.
                string cardNodePath = CloudSigner.RepoClient.RepoPath.Combine("/cards", cardId);
                context?.CreateCard(cardNodePath, _card);
                _card.NodePath = cardNodePath;

                // The OTT code entered by the user is passed with the card to create the
                // synchronization transaction.
                _transaction = context?.CreateCardSynchronizationTransaction(_card, OttCode);
                if (_transaction != null)
                {
                    // Clearing ReadyToCommit and notifying the derived flags locks the OTT entry
                    // and moves the form into the in-progress state.
                    ReadyToCommit = false;
                    this.RaisePropertyChanged(nameof(Initial));
                    this.RaisePropertyChanged(nameof(OttEnabled));
                    this.RaisePropertyChanged(nameof(TransactionInProgress));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error when initializing the add new card model!");
            }
        }

        /// <summary>
        /// Called for repository changes; only updates on the data transaction branch that concern
        /// the card of the held transaction change the form state.
        /// </summary>
        public void OnRepoChanged(RepositoryChange change, RepoNodeBranch branch, RepoSnapshot snapshot)
        {
            // We registered for repo-synchronization changes. If there is no active synchronization, we do nothing.
            if (_transaction == null)
            {
                return;
            }
            
            // Is this modification within the branch of interest?
            if (change.TypeOfChange != ChangeType.Update || branch != RepoNodeBranch.DataTransaction)
            {
                return;
            }
            var context = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
            if (context == null)
            {
                return;
            }

            // Reads the current state of the changed transaction by the subject of the change.
            var transaction = context?.GetDataTransaction(change.Subject);
            if (transaction == null)
            {
                return;
            }
            
            // Is this the event of our interest?
            if (transaction.Card.CompareTo(_transaction.Card) != 0)
            {
                return;
            }

            // Ok, the state of this transaction object is changed.
            _transaction = transaction;
            // On completion the card is looked up in the snapshot by the node path held in the
            // transaction, and its label and shortened serial number are shown.
            if (transaction.State == State.Done)
            {
                TransactionDone = true;
                var card = snapshot.Cards.Where(v => v.NodePath.CompareTo(_transaction.Card) == 0)
                    .FirstOrDefault();
                if (card != null)
                {
                    // set readonly properties
                    _card = card;
                    Label = _card.Label;
                    SerialNumber = DataUtil.Shorten(card.SerialNumber, 4);
                }
            }
            else if (transaction.State == State.Canceled)
            {
                // A canceled transaction is dropped and the form reset, so a new one can be started.
                _transaction = null;
                // Notified by hand because clearing the field alone raises nothing for the
                // computed property.
                this.RaisePropertyChanged(nameof(TransactionInProgress));
                Initialize();
            }
            else if (transaction.State == State.Error)
            {
                // An error counts as done as well, so the button is enabled and the error
                // description is shown.
                TransactionDone = true;
                TransactionError = true;
                ErrorMessage = transaction.Error.Description;
            }
        }

        public void OnShow()
        {
        }

        public void Clear()
        {
            // Resets the form fields and provider list through Initialize.
            Initialize();
        }

        public void InjectProxy(IRepoChangedNotification proxy)
        {
        }

        public ObservableCollection<Provider> Providers
        {
            get => _providers;
            set => this.RaiseAndSetIfChanged(ref _providers, value);
        }
        
        /// <summary>
        /// Setting it compares old and new with != before RaiseAndSetIfChanged, because after the
        /// assignment they would be equal and the provider check would never run.
        /// </summary>
        public Provider SelectedProvider
        {
            get => _selectedProvider;
            set
            {
                bool hasChanged = _selectedProvider != value;
                this.RaiseAndSetIfChanged(ref _selectedProvider, value);
                if (hasChanged)
                {
                    OnSelectedProviderChanged();
                }
            }
        }
        
        public bool OttEnabled
        {
            // Entry is allowed only in the initial state and only when the selected provider was
            // found connected.
            get => !ReadyToCommit && !TransactionInProgress && !TransactionDone && _ottEnabled;
            set
            {
                this.RaiseAndSetIfChanged(ref _ottEnabled, value);
            }
        }

        public bool OttComplete
        {
            get => _ottComplete;
            set
            {
                this.RaiseAndSetIfChanged(ref _ottComplete, value);
                // ReadyToCommit is recomputed only here, from the completion flag and whether a
                // provider is selected.
                ReadyToCommit = _ottComplete && SelectedProvider != null;
            }
        }
        
        public string OttCode
        {
            get => _ottCode;
            set
            {
                this.RaiseAndSetIfChanged(ref _ottCode, value);
            }
        }
        
        public string Label
        {
            get => _label;
            set
            {
                this.RaiseAndSetIfChanged(ref _label, value);
            }
        }

        public string SerialNumber
        {
            get => _serialNumber;
            set
            {
                this.RaiseAndSetIfChanged(ref _serialNumber, value);
            }
        }

        /// <summary>
        /// True while the form is neither ready, in progress nor done.
        /// </summary>
        public bool Initial => !ReadyToCommit && !TransactionInProgress && !TransactionDone;

        public bool ReadyToCommit
        {
            get => _readyToCommit;
            set
            {
                this.RaiseAndSetIfChanged(ref _readyToCommit, value);
                // The button becomes active when the form is ready to start or a transaction has
                // ended.
                ButtonEnabled = ReadyToCommit || TransactionDone;
                this.RaisePropertyChanged(nameof(Initial));
                this.RaisePropertyChanged(nameof(OttEnabled));
            }
        }
        
        /// <summary>
        /// Computed from the field with no setter, so every change to _transaction must be followed
        /// by manual change notifications.
        /// </summary>
        public bool TransactionInProgress => _transaction != null;                

        public bool TransactionDone
        {
            get => _transactionDone;
            set
            {
                this.RaiseAndSetIfChanged(ref _transactionDone, value);
                ButtonEnabled = ReadyToCommit || TransactionDone;
                this.RaisePropertyChanged(nameof(Initial));
                this.RaisePropertyChanged(nameof(OttEnabled));
            }
        }
        
        public bool TransactionError
        {
            get => _transactionError;
            set
            {
                this.RaiseAndSetIfChanged(ref _transactionError, value);
                // Uses TransactionError in place of TransactionDone, so in the error case both
                // setters leave the button enabled.
                ButtonEnabled = ReadyToCommit || TransactionError;
                this.RaisePropertyChanged(nameof(Initial));
                this.RaisePropertyChanged(nameof(OttEnabled));
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                this.RaiseAndSetIfChanged(ref _errorMessage, value);
            }
        }
        
        public bool ButtonEnabled
        {
            get => _buttonEnabled;
            set => this.RaiseAndSetIfChanged(ref _buttonEnabled, value);
        }
        

        public ReactiveCommand<Unit, Unit> CreateCardCommand
        {
            get;
        }
        
        /// <summary>
        /// Sets _ottEnabled to true only if the selected provider's node path matches a provider
        /// from a fresh context query that is not disconnected, so the check uses the current
        /// connection state rather than the item already in Providers.
        /// </summary>
        private void OnSelectedProviderChanged()
        {
            // Starts as false so that a null selection or a missing context leaves OTT entry
            // disabled.
            _ottEnabled = false;
            if (_selectedProvider == null)
            {
                return;
            }
            var context = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
            if (context == null)
            {
                return;
            }

            foreach (var prov in context.GetAllProviders())
            {
                if (_selectedProvider.NodePath.CompareTo(prov.NodePath) == 0 && !prov.Disconnected)
                {
                    _ottEnabled = true;
                }
            }

            this.RaisePropertyChanged(nameof(OttEnabled));
        }
    }
}
