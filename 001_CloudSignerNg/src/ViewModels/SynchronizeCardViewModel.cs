/*
 * Runs the add-card form that synchronizes a card using a one-time code. A single button command
 * does two things. When no transaction exists, it starts a card synchronization transaction on the
 * shared context. When one exists, it drops the transaction, resets the form and returns to the
 * cards view. Repository updates for the matching data transaction then drive the result. Done
 * shows the synchronized card's label and serial number, Canceled resets the form, and Error shows
 * the description. OnShow binds the form to the card selected in the main model.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CloudSigner.DataModel;
using CloudSignerNg.Interfaces;
using CloudSignerNg.Models;
using CloudSignerNg.Util;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using ReactiveUI;

namespace CloudSignerNg.ViewModels
{
    public class SynchronizeCardViewModel : ViewModelBase, IRepoChangedNotification, IAddNewCardViewModel
    {
        private bool _ottComplete = false;
        private bool _readyToCommit = false;
        private bool _transactionDone = false;
        private bool _transactionError = false;
        private bool _buttonEnabled = false;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// The card to synchronize. It is reset to a blank card by Initialize and replaced by
        /// OnShow or by the synchronized card from the snapshot.
        /// </summary>
        private Card _card = new Card();
        
        /// <summary>
        /// Its presence is what TransactionInProgress reports and what makes the button act as
        /// reset.
        /// </summary>
        private DataTransaction _transaction;
        
        
        private string _ottCode = "";
        private string _label = "";
        private string _visibleLabel = "";
        private string _serialNumber = "";
        private string _errorMessage = "";
        
        
        public SynchronizeCardViewModel()
        {
            Initialize();
            SynchronizeCardCommand = ReactiveCommand.Create(SynchronizeCard);
        }

        /// <summary>
        /// Clears the code, labels, flags and card. If no context service is registered it returns
        /// before changing anything. Since the card is replaced with a blank one, OnShow has to run
        /// afterwards to bind the selected card again.
        /// </summary>
        private void Initialize()
        {
            try
            {
                var cloudSignerContext = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
                if (cloudSignerContext == null)
                    return;
                
                var providers =
                    new ObservableCollection<Provider>(cloudSignerContext.GetAllProviders());

                _card = new Card();
                OttCode = "";

                VisibleLabel = "";
                
                ReadyToCommit = false;
                TransactionDone = false;
                TransactionError = false;
                ErrorMessage = "";
                
                Label = "";
                SerialNumber = "";

            }
            catch (Exception e)
            {
                Logger.Error(e, "Error when initializing the add new card model!");

            }
          
        }

        
        private void SynchronizeCard()
        {
            try
            {
                // After a transaction has run, the button means "close". The transaction is
                // dropped, the derived properties are raised because they have no setters of their
                // own, and the user is sent to the cards view.
                if (_transaction != null)
                {
                    _transaction = null;
                    this.RaisePropertyChanged(nameof(Initial));
                    this.RaisePropertyChanged(nameof(TransactionInProgress));
                    
                    Initialize();
                    var navigation = ServicesRegistry.ServiceProvider.GetService<INavigation>();
                    if (navigation == null)
                        return;
                    navigation.OnCardsView();
                    return;
                }
                
                var cloudSignerContext = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
                var cardId = cloudSignerContext?.GenerateNewId("/cards") ?? Guid.NewGuid().ToString();
                var ott = OttCode;

                // The card is marked Pending before the transaction is requested. If the context
                // returns no transaction, the form stays ready to commit.
                _card.SyncStatus = SyncStatus.Pending;
                _transaction = cloudSignerContext?.CreateCardSynchronizationTransaction(_card, ott);
                if(_transaction != null)
                {
                    ReadyToCommit = false;
                    this.RaisePropertyChanged(nameof(Initial));
                    this.RaisePropertyChanged(nameof(TransactionInProgress));
                }
                
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error when synchronizing the card!");
                // A failure while creating the transaction is shown on the form rather than thrown
                // back into the command.
                TransactionError = true;
                ErrorMessage = e.Message;
            }
          
        }

        /// <summary>
        /// Ignores notifications until a transaction exists. After that it accepts only
        /// data-transaction updates whose card matches the tracked transaction, and stores each
        /// accepted revision.
        /// </summary>
        public void OnRepoChanged(RepositoryChange change, RepoNodeBranch branch, RepoSnapshot snapshot)
        {
            if (_transaction == null)
                return;
            
            if (change.TypeOfChange == ChangeType.Update && branch == RepoNodeBranch.DataTransaction)
            {
                var cloudSignerContext = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
                if (cloudSignerContext == null)
                    return;
                
                var dataTransaction =
                    cloudSignerContext?.GetDataTransaction(change.Subject);

                if (dataTransaction == null)
                    return;
                
                if(dataTransaction.Card.CompareTo(_transaction.Card) != 0)
                    return;
                
                _transaction = dataTransaction;

                if (dataTransaction.State == State.Done)
                {
                    // The transaction is kept, so TransactionDone enables the button and the next
                    // press takes the reset-and-navigate branch.
                    TransactionDone = true;
                    // The updated card is read from the snapshot that came with the change. If it
                    // is not there yet, the label and serial number stay empty.
                    var card = snapshot.Cards.Where(v => v.NodePath.CompareTo(_transaction.Card) == 0)
                                   .FirstOrDefault();
                    if (card != null)
                    {
                        _card = card;
                        Label = _card.Label;
                        // The serial number is passed through DataUtil.Shorten with 4 before it is
                        // displayed.
                        SerialNumber = DataUtil.Shorten(card.SerialNumber,4);
                    }
                    
                    
                }
                else if (dataTransaction.State == State.Canceled)
                {
                    // A canceled sync is dropped and the form returns to its initial state for the
                    // selected card, so the next button press starts a new one.
                    _transaction = null;
                    this.RaisePropertyChanged(nameof(TransactionInProgress));
                    Initialize();
                    OnShow();
                    
                }
                else if (dataTransaction.State == State.Error)
                {
                    // Error sets TransactionDone as well, which keeps the button enabled and
                    // leaves the transaction in place for the reset branch.
                    TransactionDone = true;
                    TransactionError = true;
                    ErrorMessage = dataTransaction.Error.Description;
                }
            }
        }
        
        
        /// <summary>
        /// Binds the form to the main model's selected card. With no selection it falls back to a
        /// blank card. With no main model it only logs a warning and keeps the current card.
        /// </summary>
        public void OnShow()
        {
            var mainModel = ServicesRegistry.ServiceProvider.GetService<IMainModel>();
            if (mainModel == null)
            {
                Logger.Warn("No main view model available!");
                return;
            }
            
            var selectedCarouselCardViewModel = mainModel.GetSelectedCard();
            if (selectedCarouselCardViewModel == null)
            {
                _card = new Card();
                this.RaisePropertyChanged(nameof(Card));
            }
            else
            {
                _card = selectedCarouselCardViewModel.Card;
            }
        }
        
        public void Clear()
        {
            Initialize();
        }

        public void InjectProxy(IRepoChangedNotification proxy)
        {
        }

        
        public bool OttComplete
        {
            get => _ottComplete;
            set
            {
                this.RaiseAndSetIfChanged(ref _ottComplete, value);
                // A complete code is the only thing that makes the form ready to commit.
                ReadyToCommit = _ottComplete;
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
        
        public string VisibleLabel
        {
            get => _visibleLabel;
            set
            {
                this.RaiseAndSetIfChanged(ref _visibleLabel, value);
            }
        }

        /// <summary>
        /// A computed property with no backing field. The ReadyToCommit, TransactionDone and
        /// TransactionError setters raise its change, and so does each place that assigns
        /// _transaction.
        /// </summary>
        public bool Initial => !ReadyToCommit && !TransactionInProgress && !TransactionDone;
        
        public bool ReadyToCommit
        {
            get => _readyToCommit;
            set
            {
                this.RaiseAndSetIfChanged(ref _readyToCommit, value);
                ButtonEnabled = ReadyToCommit || TransactionDone;
                this.RaisePropertyChanged(nameof(Initial));
            }
        }

        /// <summary>
        /// Derived from _transaction, so code that sets or clears the transaction raises this
        /// change itself.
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
            }
        }

        public bool TransactionError
        {
            get => _transactionError;
            set
            {
                this.RaiseAndSetIfChanged(ref _transactionError, value);
                // Unlike its two sibling setters, this one combines ReadyToCommit with
                // TransactionError.
                ButtonEnabled = ReadyToCommit || TransactionError;
                this.RaisePropertyChanged(nameof(Initial));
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
            set
            {
                this.RaiseAndSetIfChanged(ref _buttonEnabled, value);
            }
        }

        public ReactiveCommand<Unit, Unit> SynchronizeCardCommand { get; }
    }
}
