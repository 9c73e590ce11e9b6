/*
 * Hosts the approval step for one card's pending signatures. Signatures arrive through
 * AcceptSignature, and the commit command bundles them with a one-time code into a sign
 * transaction on the shared context. Repository update notifications then move State forward and
 * decide whether to finish, reset or close the window. If an OTT is already cached for the card
 * when the window opens, code entry is skipped and a countdown commits on its own. The window
 * state is shared through _signTransaction: it is null before commit or after a reset, and while
 * it is set, AcceptSignature rejects new signatures.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CloudSigner.Configuration;
using CloudSigner.DataModel;
using CloudSignerNg.Interfaces;
using CloudSignerNg.Models;
using CloudSignerNg.Util;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using NLog;
using ReactiveUI;

namespace CloudSignerNg.ViewModels
{
    public class SignTransactionWindowViewModel : ViewModelBase, ISignTransactionWindowViewModel, IRepoChangedNotification
    {
        private readonly Card _card;
        
        private ObservableCollection<SignatureViewModel> _signatures = new ObservableCollection<SignatureViewModel>();
        
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private string _ottCode = "";
        private bool _ottComplete = false;
        private bool _transactionPending = false;
        private bool _commitEnabled = false;

        private State _state = State.Unknown;

        private bool _multiSign = false;

        private bool _showOtt = true;

        private bool _isUnknown = false;
        private bool _isProcessing = false;
        private bool _isCancelled = false;
        private bool _isDone = false;
        private bool _isError = false;

        /// <summary>
        /// Null until a commit creates a transaction and again after an error reset. It holds the
        /// latest revision received through OnRepoChanged.
        /// </summary>
        private SignTransaction _signTransaction;

        private const int AutoCommitDefaultTime = 6;
        /// <summary>
        /// Created only when the constructor finds a cached OTT, so every use goes through a
        /// null-conditional call.
        /// </summary>
        private readonly DispatcherTimer _autoCommitTimer;
        
        /// <summary>
        /// Remaining countdown in 100 ms ticks. The timer commits when it reaches zero.
        /// </summary>
        private int _autoCommitValue;


        public SignTransactionWindowViewModel(Card card)
        {
            _card = card;

            CommitTransactionCommand = ReactiveCommand.Create(() => { CommitTransaction(); });
            CancelTransactionCommand = ReactiveCommand.Create(() => { CancelTransaction(); });

            var cacheService = ServicesRegistry.ServiceProvider.GetService<ICacheService>();
            // A cached OTT means an earlier session code can be reused. The user is not asked for
            // a code again, and the countdown starts right away.
            if (cacheService?.GetCachedOtt(_card.NodePath) != null)
            {
                ShowOtt = false;
                MultiSign = true;
                _autoCommitTimer = new DispatcherTimer();
                _autoCommitTimer.Tick += AutoCommitTimer_Tick;
                _autoCommitTimer.Interval = TimeSpan.FromMilliseconds(100);
                AutoCommitValue = MaxAutoCommitValue;
                _autoCommitTimer.Start();
            }
            else
            {
                ShowOtt = true;
                // Without a cached code, multi-sign follows the SessionOTT setting and falls back
                // to false when no config service is registered.
                MultiSign = ServicesRegistry.ServiceProvider.GetService<ICloudSignerConfig>()?.Settings.SessionOTT ??
                            false;
            }

            State = State.Unknown;
        }

        public ObservableCollection<SignatureViewModel> Signatures
        {
            get => _signatures;
            set { this.RaiseAndSetIfChanged(ref _signatures, value); }
        }
        /// <summary>
        /// Adds a signature only while nothing is committed or pending, only for this window's
        /// card, and only below the per-card limit. For example, with a limit of 3 and two
        /// signatures already listed, the third is accepted and the fourth returns false. The
        /// caller sees false for every rejection.
        /// </summary>
        public bool AcceptSignature(Signature signature)
        {
           if (TransactionPending)
                return false;

            var cloudSignerContext = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
            if (cloudSignerContext == null)
                return false;

            if (_card.NodePath.CompareTo(signature.Card) != 0)
                return false;

            if (_signTransaction != null)
                return false;

            // Falls back to a limit of one signature when the context returns no value.
            var maxSignatureCount = cloudSignerContext?.GetMaxHashCountByCard(signature.Card) ?? 1;

            if (Signatures.Count >= maxSignatureCount)
                return false;

            Signatures.Add(new SignatureViewModel(_card, signature));
            this.RaisePropertyChanged(nameof(Signatures));

            return true;
        }

        
        public string OttCode
        {
            get => _ottCode;
            set
            {
                this.RaiseAndSetIfChanged(ref _ottCode, value);
            }
        }

        public bool OttComplete
        {
            get => _ottComplete;
            set
            {
                this.RaiseAndSetIfChanged(ref _ottComplete, value);
                // Commit is possible only with a complete code and no transaction in flight. This
                // is recomputed here and in TransactionPending so that either change updates the
                // button.
                CommitEnabled = OttComplete && !TransactionPending;
            }
        }

        public bool TransactionPending
        {
            get => _transactionPending;
            set
            {
                this.RaiseAndSetIfChanged(ref _transactionPending, value);
                CommitEnabled = OttComplete && !TransactionPending;
            }
        }
        
        
        /// <summary>
        /// Setting State also derives the five view flags, so the view can bind to plain booleans.
        /// Both Requested and Pending map to IsProcessing.
        /// </summary>
        public State State
        {
            get => _state;
            set
            {
                this.RaiseAndSetIfChanged(ref _state, value);
                IsUnknown = State == State.Unknown;
                IsProcessing = State == State.Requested || State == State.Pending;
                IsCancelled = State == State.Canceled;
                IsDone = State == State.Done;
                IsError = State == State.Error;
            }
        }
        
        public bool IsUnknown
        {
            get => _isUnknown;
            set
            {
                this.RaiseAndSetIfChanged(ref _isUnknown, value);
            }
        }
        
        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                this.RaiseAndSetIfChanged(ref _isProcessing, value);
            }
        }
        
        public bool IsCancelled
        {
            get => _isCancelled;
            set
            {
                this.RaiseAndSetIfChanged(ref _isCancelled, value);
            }
        }
        
        public bool IsDone
        {
            get => _isDone;
            set
            {
                this.RaiseAndSetIfChanged(ref _isDone, value);
            }
        }
        
        public bool IsError
        {
            get => _isError;
            set
            {
                this.RaiseAndSetIfChanged(ref _isError, value);
            }
        }
        
        

        public bool MultiSign
        {
            get => _multiSign;
            set => this.RaiseAndSetIfChanged(ref _multiSign, value);
        }

        public bool ShowOtt
        {
            get => _showOtt;
            set => this.RaiseAndSetIfChanged(ref _showOtt, value);
        }
        
        public bool CommitEnabled
        {
            get => _commitEnabled;
            set
            {
                this.RaiseAndSetIfChanged(ref _commitEnabled, value);
            }
        }

        public int AutoCommitValue
        {
            get => _autoCommitValue;
            set
            {
                this.RaiseAndSetIfChanged(ref _autoCommitValue, value);
            }
        }

        public bool ManualCommitActive => _autoCommitTimer?.IsEnabled ?? false;

        public static int MaxAutoCommitValue
        {
            get
            {
                var settings = ServicesRegistry.ServiceProvider.GetService<ICloudSignerConfig>()?.Settings;
                // Settings are given in seconds and converted to 100 ms ticks. With the default 6
                // seconds, this gives 60 ticks, so the countdown lasts 6 seconds.
                return (settings?.AutoCommitTime ?? AutoCommitDefaultTime) * 10;
            }
        }
        
        public ReactiveCommand<Unit, Unit> CommitTransactionCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelTransactionCommand { get; }
        
        public Action InternalCloseAction { get; set; }

        
        
        /// <summary>
        /// Counts the value down once per tick and fires the commit command when it reaches zero.
        /// Exceptions are logged rather than left to escape into the dispatcher.
        /// </summary>
        private void AutoCommitTimer_Tick(object sender, EventArgs e)
        {
           try{
               if (AutoCommitValue > 0)
               {
                   AutoCommitValue--;
               }
               else if(AutoCommitValue <= 0)
               {
                   _autoCommitTimer?.Stop();
                   // A ReactiveCommand runs only when its Execute observable is subscribed, so the
                   // Subscribe call is what actually triggers the commit.
                   CommitTransactionCommand.Execute().Subscribe();
               }
           }
           catch (Exception ex)
           {
               Logger.Error(ex);
           }
           
        }
        
        
        
        
        /// <summary>
        /// Does nothing while a transaction is pending or when no signatures are listed. Otherwise
        /// it picks the code, registers a transaction with the context, and marks it pending only
        /// if the context returned one.
        /// </summary>
        private void CommitTransaction()
        {
            if (TransactionPending)
                return;

            if (_signatures.Count <= 0)
                return;
            
            List<Signature> signatures = new List<Signature>();
            var cacheService = ServicesRegistry.ServiceProvider.GetService<ICacheService>();

            foreach (var signatureViewModel in _signatures)
            {
                signatures.Add(signatureViewModel.Signature);
            }
            var ott = OttCode;
            
            // A code typed in multi-sign mode is cached for this card, so later windows can skip
            // entry. For example, typing 123456 caches 123456 and sends STT123456.
            if (ShowOtt && MultiSign)
            {
                cacheService?.CacheOtt(_card.NodePath, ott);
            }
            else if (!ShowOtt)
            {
                _autoCommitTimer?.Stop();
                var cachedOtt = cacheService?.GetCachedOtt(_card.NodePath);
                if (cachedOtt == null)
                    return;
                
                ott = cachedOtt;
            }
            
            if (MultiSign)
            {
                // The prefix is added only to the value that is sent; the cached code stays
                // unprefixed.
                ott = "STT" + ott;
            }

            _signTransaction = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>()?.CreateSignTransaction(signatures, ott);
            if (_signTransaction != null)
            {
                TransactionPending = true;
            }
        }

        /// <summary>
        /// Does nothing once the transaction is Done. Otherwise it hands every listed signature to
        /// the context to close, together with the target state and any error.
        /// </summary>
        public void CancelTransaction()
        {
            if (State == State.Done)
                return;

            // The countdown must not commit signatures that are being canceled.
            _autoCommitTimer?.Stop();

            // An uncommitted window closes as Canceled. Any other state, such as Pending or Error,
            // is passed through unchanged.
            var newState = State == State.Unknown ? State.Canceled : State;
            var error = State == State.Error && _signTransaction != null ? _signTransaction.Error : null;

            List<Signature> signatures = new List<Signature>();
            foreach (var signatureViewModel in _signatures)
            {
                signatures.Add(signatureViewModel.Signature);
            }
            ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>()?
            .CloseSignTransaction(signatures, _signTransaction, newState, error);
        }

        
        /// <summary>
        /// Reacts only to updates of the sign-transaction branch that concern this window's own
        /// transaction. It then replaces the stored revision, and State follows it.
        /// </summary>
        public void OnRepoChanged(RepositoryChange change, RepoNodeBranch branch, RepoSnapshot snapshot)
        {
            if (_signTransaction == null)
                return;

            if (branch != RepoNodeBranch.SignTransaction)
                return;
            
            if (change.TypeOfChange != ChangeType.Update)
                return;

            SignTransaction newSignTransactionRevision = ServicesRegistry.ServiceProvider
                                                             .GetService<ICloudSignerContext>()
                                                             ?.GetSignTransaction(change.Subject);
            if (newSignTransactionRevision == null)
                return;

            if (_signTransaction.NodePath.CompareTo(newSignTransactionRevision.NodePath) != 0)
                return;

            _signTransaction = newSignTransactionRevision;
            State = _signTransaction.State;
            
            
            var errorCount = _signTransaction.Signatures.Count(v => v.Error != null);

            // Only a Done transaction can fail through per-signature errors. For example, Done
            // with one signature error gives success false, while Canceled counts as success.
            var success = _signTransaction.State == State.Done ? errorCount == 0 : true;
            // The && binds tighter than ||, so error code 7 finishes only when the state is Error.
            // The code reads Error.Code whenever the state is Error, so it relies on Error being
            // set in that case.
            var finish = _signTransaction.State == State.Done ||
                       _signTransaction.State == State.Canceled ||
                       _signTransaction.State == State.Error && _signTransaction.Error.Code == 7;
            
            var setSignedState = _signTransaction.State == State.Error && _signTransaction.Error.Code == 7;

            // Error codes 9 and 1 reopen the window for a new attempt. Code entry is shown again,
            // the transaction is dropped and pending is cleared, so a complete code re-enables
            // commit.
            var resetState = _signTransaction.State == State.Error && 
                             (_signTransaction.Error.Code == 9 || _signTransaction.Error.Code == 1);
            
            var cloudSignerContext = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
            if (finish)
            {
                cloudSignerContext?.FinishTransaction(_signTransaction);
            }
            else if (resetState)
            {
                ShowOtt = true;
                _signTransaction = null;
                TransactionPending = false;
                this.RaisePropertyChanged(nameof(State));
                this.RaisePropertyChanged(nameof(IsError));
                this.RaisePropertyChanged(nameof(MultiSign));
            }

            // Error code 7 both finishes the transaction and marks the signatures.
            if (setSignedState)
            {
                UpdateSignatures(newSignTransactionRevision);
            }

            var cloudSignerConfig = ServicesRegistry.ServiceProvider.GetService<ICloudSignerConfig>();
            // The window closes only when the setting is on and the transaction finished
            // successfully. For example, Done with zero errors closes it, but Done with one
            // signature error keeps it open.
            if (cloudSignerConfig is { Settings.HideWindowAfterSuccessfulSign: true } && finish && success)
            {                
                InternalCloseAction?.Invoke();
            }
        }

        
        /// <summary>
        /// Pushes each per-signature result into the first listed view model whose NodePath matches
        /// its Reference. Results without a match are skipped.
        /// </summary>
        private void UpdateSignatures(SignTransaction signTransaction)
        {
            foreach (var sr in signTransaction.Signatures)
            {
                var signatureViewModel = Signatures.Where(v => v.NodePath.CompareTo(sr.Reference) == 0).FirstOrDefault();
                signatureViewModel?.Update(signTransaction,sr);
            }
        }
        

        public void InjectProxy(IRepoChangedNotification proxy)
        {
        }
    }
}
