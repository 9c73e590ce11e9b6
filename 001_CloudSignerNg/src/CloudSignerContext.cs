/*
 * Sits between an RPC repository client and the Avalonia desktop UI. Most methods wrap a single
 * client call, do nothing when no client is set, and log exceptions instead of throwing, returning
 * null, an empty collection or a default value. Repository changes and connection events come in
 * through OnRepositoryChange, SetConnected and SetRepositoryStarted and wait in concurrent queues.
 * OnTimer drains those queues in bounded passes, rebuilds the repository snapshot, and sends each
 * change to the provider list, the transaction cache and open windows by matching its subject
 * path. New signatures open or feed a SignatureWindow; any that cannot be shown yet are kept and
 * retried on later ticks. Each tick ends by recomputing the tray state, and a per-card OTT cache
 * is kept on the side.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CloudSigner.Configuration;
using CloudSigner.DataModel;
using CloudSigner.RepoClient;
using CloudSignerNg.Exceptions;
using CloudSignerNg.Interfaces;
using CloudSignerNg.Models;
using CloudSignerNg.ViewModels;
using CloudSignerNg.Views;
using Microsoft.Extensions.DependencyInjection;
using NLog;

namespace CloudSignerNg
{
  public partial class CloudSignerContext : ICloudSignerContext
  {
    /// <summary>
    /// Caps the passes OnTimer makes per tick. Each pass takes at most one connection event and one
    /// repository change, so anything beyond five waits for the next tick.
    /// </summary>
    private const int MaxEventsAtOnce = 5;
    /// <summary>
    /// A non-forced CheckSyncRequired does its work at most once per this many minutes, measured by
    /// resyncTimer.
    /// </summary>
    private const int ResyncTimeInMinutes = 60;
    private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Queued by SetConnected and SetRepositoryStarted. OnTimer only acts on Connected; the other
    /// values are dequeued and dropped.
    /// </summary>
    private enum RepoEvent { Started, Stopped, Connected, Disconnected };
    /// <summary>
    /// Concurrent queues, so producers do not need to run on the thread that calls OnTimer.
    /// </summary>
    private readonly ConcurrentQueue<RepositoryChange> _repoChanges;
    private readonly ConcurrentQueue<RepoEvent> _repoEvents;
    /// <summary>
    /// A stack, so the most recently deferred signature is retried first, and only the top one is
    /// tried on each tick.
    /// </summary>
    private readonly Stack<Signature> _unprocessedSignatures;
    private readonly Stopwatch resyncTimer = new Stopwatch();
    private IRpcRepoClient _client;
    /// <summary>
    /// Built lazily by GetRepoSnapshot. It is cleared for every processed change and on reconnect,
    /// so the next read rebuilds it from the client.
    /// </summary>
    private RepoSnapshot _repoSnapshot;
    /// <summary>
    /// Recomputed from the snapshot for each processed change and read only by UpdateTrayStatus.
    /// </summary>
    private bool _attentionRequired;
    private bool _anyProviderDisconnected;
    private bool _connected;
    private bool _repoStarted;
    /// <summary>
    /// A plain Dictionary keyed by card, with no locking around it.
    /// </summary>
    private readonly Dictionary<string, string> _ottCache = [];
    public CloudSignerConfig AppConfig { get; }

    public CloudSignerContext()
    {
      _repoChanges = new ConcurrentQueue<RepositoryChange>();
      _repoEvents = new ConcurrentQueue<RepoEvent>();
      _unprocessedSignatures = new Stack<Signature>();

      AppConfig = new CloudSignerConfig();
      AppConfig.Load();
      resyncTimer.Start();
    }

    /// <summary>
    /// Until a client is set, most operations return empty or default results. OnTimer also returns
    /// early, so queued events and changes stay queued.
    /// </summary>
    public void SetRepoClient(IRpcRepoClient client)
    {
      _client = client;
    }

    /// <summary>
    /// Copies the client's readers into a new list. A missing client, a null result or an exception
    /// all give an empty list, never null.
    /// </summary>
    public IList<Reader> GetReaders()
    {
      var readersList = new List<Reader>();
      try
      {
        var readers = _client?.GetReaders();
        if (readers == null)
          return new List<Reader>();

        foreach (var reader in readers)
          readersList.Add(reader);
      }
      catch (Exception e)
      {
        Logger.Error(e, "On reload cards");
      }
      
      return readersList;
    }

    /// <summary>
    /// Failures are logged and swallowed, so the caller cannot tell whether the card was created.
    /// </summary>
    public void CreateCard(string nodePath, Card card)
    {
      if (_client == null)
        return;
      
      try
      {
        _client.Create(nodePath, card);
      }
      catch (Exception e)
      {
        Logger.Error(e, "On create card");
      }
    }

    /// <summary>
    /// Sends a patch that holds only the label, so other fields of the card node are not
    /// overwritten. A null card throws inside the try and is only logged.
    /// </summary>
    public void UpdateCardLabel(Card card)
    {
      try
      {
        var cardLabel = new CardLabel {Label = card.Label};
        _client?.Patch(card.NodePath, cardLabel);
      }
      catch (Exception e)
      {
        Logger.Error(e, "On update label");
      }
    }

    /// <summary>
    /// Creates a new data transaction node in the card provider's data_transactions collection.
    /// Returns null when there is no client.
    /// </summary>
    public DataTransaction CreateCardSynchronizationTransaction(Card card, string ott)
    {
      DataTransaction dataTransaction = null;
      try
      {
        if (_client == null)
          return dataTransaction;

        var dataTransactionCollection = RepoPath.Combine(card.Provider, "data_transactions");
        // The repository supplies the id when the collection already exists; otherwise a fresh
        // GUID is used as the node name.
        var transactionId = _client.Exists(dataTransactionCollection)
          ? _client.GetNewNodeId(dataTransactionCollection)
          : Guid.NewGuid().ToString();

        dataTransaction = new DataTransaction
        {
          Card = card.NodePath,
          Authorization = ott,
          State = State.New
        };

        _client.Create(
          RepoPath.Combine(dataTransactionCollection, transactionId),
          dataTransaction
        );
      }
      catch (Exception e)
      {
        Logger.Error(e);
      }

      return dataTransaction;
    }

    public DataTransaction GetDataTransaction(string nodePath)
    {
      DataTransaction transaction = null;
      try
      {
        if (_client == null)
          return transaction;
        
        transaction = _client.Read<DataTransaction>(nodePath);
      }
      catch (Exception e)
      {
        Logger.Error(e);
      }

      return transaction;
    }

    /// <summary>
    /// Forced calls skip the throttle and do not restart the timer. For the non-forced path, see
    /// ResyncTimeInMinutes. This only flags nodes for a sync check; it does not synchronize
    /// anything itself.
    /// </summary>
    public void CheckSyncRequired(bool force)
    {
      try
      {
        if (!force)
        {
          // resyncTimer runs from construction; Restart begins the next interval.
          if (resyncTimer.Elapsed < TimeSpan.FromMinutes(ResyncTimeInMinutes))
            return;

          resyncTimer.Restart();
        }

        var cards = GetAllCards();
        var providers = GetAllProviders();

        foreach (var card in cards)
        {
          var cardProvider = providers.FirstOrDefault(p => p.NodePath.CompareTo(card.Provider) == 0);
          // A card whose provider is missing from the list counts as disconnected and is skipped,
          // because the null result falls back to true.
          if (cardProvider?.Disconnected ?? true)
            continue;
          
          CheckCardSyncRequired(card);
        }

        // Providers are flagged independently of their cards, and only when they report
        // NeedsSynchronization.
        foreach (var provider in providers)
        {
          if (provider?.NeedsSynchronization == true)
          {
            CheckProviderSyncRequired(provider);
          }
        }
      }
      catch (Exception e)
      {
        Logger.Error(e, "On check sync required failed!");
      }
    }

    /// <summary>
    /// Writes only the SyncStatusCheckRequired flag on the card node through a patch.
    /// </summary>
    public void CheckCardSyncRequired(Card card)
    {
      try
      {
        if (_client == null || card == null)
          return;
        
        var syncCheckNeeded = new CardSyncCheckRequired {SyncStatusCheckRequired = true};
        _client.Patch(card.NodePath, syncCheckNeeded);
      }
      catch (Exception e)
      {
        Logger.Error(e);
      }
    }
    
    public void CheckProviderSyncRequired(Provider provider)
    {
      try
      {
        if (_client == null || provider == null)
          return;
        
        var syncCheckNeeded = new ProviderSyncCheckRequired {SyncStatusCheckRequired = true};
        _client.Patch(provider.NodePath, syncCheckNeeded);
      }
      catch (Exception e)
      {
        Logger.Error(e);
      }
    }

    /// <summary>
    /// Builds one sign transaction for a batch of signatures. The card and description come from
    /// the first signature, so all of them are treated as belonging to that card.
    /// </summary>
    public SignTransaction CreateSignTransaction(IReadOnlyList<Signature> signatures, string ott)
    {
      try
      {
        if (_client == null)
          return null;
        
        // An empty list gives null. A null list throws, and the catch below also returns null.
        if (signatures.Count == 0)
          return null;

        var signaturesRef = new List<SignatureReference>();
        foreach (var s in signatures)
        {
          signaturesRef.Add(new SignatureReference{Reference = s.NodePath});
          // The state changes on the caller's objects before anything is written, so callers see
          // Applying even when null is returned later.
          s.State = State.Applying;
        }

        var card = _client.Read<Card>(signatures[0].Card);
        // This exception goes to the catch below, which logs it and returns null.
        if (card == null || card.Provider == null)
          throw new CloudSignerException("No card or provider defined for the given card element!");
        
        var signTransactionCollection = RepoPath.Combine(card.Provider, "sign_transactions");
        var transactionId = _client.Exists(signTransactionCollection)
          ? _client.GetNewNodeId(signTransactionCollection)
          : Guid.NewGuid().ToString();

        var signTransaction = new SignTransaction
        {
          State = State.New,
          Authorization = ott,
          Card = signatures[0].Card,
          Description = signatures[0].Description,
          Signatures = signaturesRef.ToArray()
        };

        // Creating the transaction and updating every signature travel in one batch, so they are
        // written in a single ExecuteBatch call.
        var batch = _client.StartBatch();
        batch.AppendCreate(RepoPath.Combine(signTransactionCollection, transactionId), signTransaction);
        foreach (var signature in signatures)
          batch.AppendUpdate(signature.NodePath, signature);

        _client.ExecuteBatch(batch);

        // Set only after the batch ran, so the returned object can be passed straight to
        // FinishTransaction or CloseSignTransaction.
        signTransaction.NodePath = RepoPath.Combine(signTransactionCollection, transactionId);
        return signTransaction;
      }
      catch (Exception e)
      {
        Logger.Error(e);
        return null;
      }
    }

    public SignTransaction GetSignTransaction(string nodePath)
    {
      SignTransaction transaction = null;
      try
      {
        if (_client == null)
          return transaction;
        
        transaction = _client.Read<SignTransaction>(nodePath);
      }
      catch (Exception e)
      {
        Logger.Error(e);
      }

      return transaction;
    }

    /// <summary>
    /// References that are null or point to a missing signature are skipped. An error on a single
    /// reference takes precedence over the transaction's overall state for that signature.
    /// </summary>
    public void FinishTransaction(SignTransaction transaction)
    {
      try
      {
        if (_client == null)
          return;
        
        var signatures = new List<(SignatureReference, Signature)>();
        foreach (var sRef in transaction.Signatures)
        {
          if (sRef.Reference == null)
            continue;

          var signature = _client.Read<Signature>(sRef.Reference);
          if (signature == null)
            continue;
          
          signatures.Add((sRef, signature));
        }
        
        var batch = _client.StartBatch();
        foreach (var (signRef, signature) in signatures)
        {
          if (signRef.Error != null)
          {
            signature.State = State.Failed;
            signature.Error = signRef.Error;
          }
          else
          {
            // The transaction-level error is copied only when the whole transaction failed.
            signature.State = transaction.State;
            if (transaction.State == State.Failed)
              signature.Error = transaction.Error;
          }
          
          // Confirmation required
          if (signature.Error is {Code: 7})
            signature.State = State.Processing;
          
          // The Processing override above applies whichever branch set the state.
          batch.AppendUpdate(signature.NodePath, signature);
        }
        
        // The transaction node is kept only when it is Applied and at least one readable reference
        // carries an error. For example, with three references, one with an error, and state
        // Applied, the node stays; the same set with state Failed is deleted.
        if (signatures.Count(v => v.Item1.Error != null) == 0 || transaction.State != State.Applied)
          batch.AppendDelete(transaction.NodePath, transaction);
        
        _client.ExecuteBatch(batch);
      }
      catch (Exception e)
      {
        Logger.Error(e);
      }
    }

    /// <summary>
    /// Applies one state to every signature of the transaction and deletes the transaction, all in
    /// one batch. When the state is Failed, a missing error is replaced by a new Error, so failed
    /// signatures always carry one.
    /// </summary>
    public void CloseSignTransaction(SignTransaction transaction, State state, Error error = null)
    {
      try
      {
        if (_client == null)
          return;
        
        var signatures = _client.GetSignatures(transaction);
        var batch = _client.StartBatch();
        foreach (var signature in signatures)
        {
          signature.State = state;
          if (state == State.Failed)
            signature.Error = error ?? new Error();

          batch.AppendUpdate(signature.NodePath, signature);
        }
        
        batch.AppendDelete(transaction.NodePath, transaction);
        
        _client.ExecuteBatch(batch);
      }
      catch (Exception e)
      {
        Logger.Error(e);
      }
    }

    /// <summary>
    /// Uses the given signatures, or fetches them from the transaction when none are given. Unlike
    /// the other overload, a Failed close with a null error leaves each signature's existing Error
    /// unchanged, and the delete is added only when a transaction is given.
    /// </summary>
    public void CloseSignTransaction(
      IReadOnlyList<Signature> signatures,
      SignTransaction transaction,
      State state,
      Error error = null)
    {
      try
      {
        if (_client == null)
          return;
        
        if (signatures == null && transaction != null)
          signatures = _client.GetSignatures(transaction);

        if (signatures == null)
        {
          Logger.Warn("No sign transaction to close...");
          return;
        }
        
        var batch = _client.StartBatch();
        foreach (var signature in signatures)
        {
          signature.State = state;
          if (state == State.Failed && error != null)
            signature.Error = error;

          batch.AppendUpdate(signature.NodePath, signature);
        }

        if (transaction != null)
          batch.AppendDelete(transaction.NodePath, transaction);
        
        _client.ExecuteBatch(batch);
      }
      catch (Exception e)
      {
        Logger.Error(e);
      }
    }

    /// <summary>
    /// Toggles a virtual card. If a reader holds the card, the first such reader is emptied;
    /// otherwise the first reader gets the card. At most one reader changes per call, and nothing
    /// happens when there are no readers.
    /// </summary>
    public void InsertRemoveVirtualCard(Card card)
    {
      try
      {
        if (_client == null)
          return;
        
        var readersList = GetReaders();
        var cards = GetAllCards();
        Reader foundReader = null;

        var insertedReaders = readersList.Where(v => v.Card == card.NodePath);
        try
        {
          // Materialized once so the query is not enumerated twice.
          var readers = insertedReaders as Reader[] ?? insertedReaders.ToArray();
          if (readers.Length != 0)
          {
            foundReader = readers.FirstOrDefault();
            if (foundReader != null) foundReader.Card = "";
          }
          else if (readersList.Count != 0)
          {
            foundReader = readersList.FirstOrDefault();
            if (foundReader != null) foundReader.Card = card.NodePath;
          }
        }
        finally
        {
          // Runs in finally so a reader already changed in memory is written back even if a later
          // step throws.
          if (foundReader != null)
            _client.Update(foundReader.NodePath, foundReader);
        }
      }
      catch (Exception e)
      {
        Logger.Error(e);
      }
    }

    /// <summary>
    /// True when any reader's Card equals the card's node path. Errors are logged and give false.
    /// </summary>
    public bool IsVirtualCardInserted(Card card)
    {
      var inserted = false;
      try
      {
        var readersList = GetReaders();
        var insertedReaders = readersList.Where(v => v.Card == card.NodePath);
        inserted = insertedReaders.FirstOrDefault() != null;
      }
      catch (Exception e)
      {
        Logger.Error(e);
      }

      return inserted;
    }

    /// <summary>
    /// Falls back to a GUID both when there is no client and when the client returns null.
    /// </summary>
    public string GenerateNewId(string nodePath)
    {
      return _client?.GetNewNodeId(nodePath) ?? Guid.NewGuid().ToString();
    }

    public void DeleteCard(string nodePath)
    {
      if (_client == null)
        return;
      
      try
      {
        _client.Delete<Card>(nodePath);
      }
      catch (Exception e)
      {
        Logger.Error(e, "On delete card");
      }
    }

    /// <summary>
    /// For example, "/cards/c1/signatures/42" matches with card "c1" and id "42". The id must be
    /// all digits, and the greedy card group can contain slashes.
    /// </summary>
    [GeneratedRegex("^/cards/(?<card>.+)/signatures/(?<id>[0-9]+)$")]
    private static partial Regex SignatureRegex();

    /// <summary>
    /// "/providers/p1/sign_transactions/t9" matches with provider "p1" and id "t9".
    /// </summary>
    [GeneratedRegex(@"^/providers/(?<provider>.+)/sign_transactions/(?<id>.+)$")]
    private static partial Regex SignTransactionRegex();

    [GeneratedRegex(@"^/providers/(?<provider>.+)/data_transactions/(?<id>.+)$")]
    private static partial Regex DataTransactionRegex();

    /// <summary>
    /// Matches every path under /providers/, including transaction paths, so a transaction change
    /// also triggers a provider reload in OnTimer.
    /// </summary>
    [GeneratedRegex(@"^/providers/(?<provider>.+)$")]
    private static partial Regex ProvidersRegex();
    
    /// <summary>
    /// Only queues the change; all handling happens later in OnTimer.
    /// </summary>
    public void OnRepositoryChange(RepositoryChange change)
    {
      _repoChanges.Enqueue(change);
    }

    public RepoSnapshot GetRepoSnapshot()
    {
      _repoSnapshot ??= new RepoSnapshot(this);

      return _repoSnapshot;
    }

    /// <summary>
    /// Driven by a periodic caller. Each pass handles one connection event, runs the throttled sync
    /// check while connected, then processes one repository change.
    /// </summary>
    public void OnTimer()
    {
      try
      {
        if (_client == null)
          return;
        
        // Drain the change queue
        var maxEventsToTakeAtOnce = MaxEventsAtOnce;
        // The check uses the value before the decrement, so starting at 5 the body runs with
        // values 5, 4, 3, 2 and 1: five passes at most.
        while (maxEventsToTakeAtOnce-- > 0)
        {
          if (_repoEvents.TryDequeue(out var @event))
          {
            if (@event == RepoEvent.Connected)
            {
              OnRepoConnected();
            }
          }

          // On each pass verify if it needs sync.
          if (_connected)
          {
            CheckSyncRequired(false);
          }
          
          // The loop stops at the first empty change queue even if events remain; those are taken
          // one per pass on later ticks.
          if (!_repoChanges.TryDequeue(out var change))
            break;

          // The snapshot is rebuilt from the client for every single change, so each processed
          // change pays for a full snapshot read.
          _repoSnapshot = null;
          var snapshot = GetRepoSnapshot();
          
          // Mark the attention flag
          _attentionRequired = snapshot.Cards.Any(c => c.SyncStatus is SyncStatus.SynchronizationIsTooBig or SyncStatus.ProviderIsDisconnected);
          _anyProviderDisconnected = snapshot.Providers.Any(p => p.Disconnected);

          // All four patterns are evaluated up front; several can match the same subject, as noted
          // on ProvidersRegex.
          var providerChanged = ProvidersRegex().Match(change.Subject);
          var signatureMatch = SignatureRegex().Match(change.Subject);
          var signTransactionMatch = SignTransactionRegex().Match(change.Subject);
          var dataTransactionMatch = DataTransactionRegex().Match(change.Subject);

          // Provider change event process it
          if (providerChanged.Success)
          {
            var mainModel = ServicesRegistry.ServiceProvider.GetService<IMainModel>();
            mainModel?.OnReloadProviders();
          }
          
          // Found a new signature to apply
          if (change.TypeOfChange == ChangeType.Create && signatureMatch.Success)
          {
            OnNewSignature(change, signatureMatch);
          }

          // The registered service is notified first, then every open window whose DataContext
          // wants repository changes.
          var branch = GetBranchFamily(change);

          // Update repo change event for all root IRepoChange view models
          var repoChanged = ServicesRegistry.ServiceProvider.GetService<IRepoChangedNotification>();
          repoChanged?.OnRepoChanged(change, branch, snapshot);

          if (signTransactionMatch.Success || dataTransactionMatch.Success)
          {
            var cache = ServicesRegistry.ServiceProvider.GetService<ICacheService>();
            if (cache != null)
            {
              // Read through the shared base type so that both transaction kinds go through the
              // same cache calls. The cache is told about the transaction and then updated with
              // it.
              var transaction = _client.Read<TransactionBase>(change.Subject);
              if (transaction != null)
              {
                cache.AddTransactionIfNew(transaction);
                cache.UpdateTransaction(transaction);
              }
            }
          }
          
          OnUpdateRepoChangedWindows(change, branch, snapshot);
        }

        // Process a previous not processed signature, because no window allowed to handle it... maybe because is allready opened for other signature
        if (_unprocessedSignatures.Count > 0)
        {
          // Popped only after it is handled, so a refused signature blocks the ones beneath it
          // until it succeeds.
          var signature = _unprocessedSignatures.Peek();
          if ((signature != null) && OnNewSignature(signature))
            _unprocessedSignatures.Pop();
        }
      }
      catch (Exception e)
      {
        Logger.Error(e);
      }

      // Runs after every tick, even when there is no client or the tick failed, so the tray keeps
      // reflecting the current flags.
      UpdateTrayStatus();
    }

    /// <summary>
    /// Dropping the snapshot forces a fresh read, and the sync check is forced regardless of the
    /// throttle.
    /// </summary>
    private void OnRepoConnected()
    {
      _repoSnapshot = null;
      try
      {
        CheckSyncRequired(true);
      }
      catch (Exception e)
      {
        Logger.Error(e, "CheckSyncRequired() failed!");
      }
    }

    /// <summary>
    /// The transaction patterns are tested before the path prefixes. Provider paths that are not
    /// transactions fall through to Other.
    /// </summary>
    private static RepoNodeBranch GetBranchFamily(RepositoryChange change)
    {
      var signTransactionMatch = SignTransactionRegex().Match(change.Subject);
      var dataTransactionMatch = DataTransactionRegex().Match(change.Subject);
      if (signTransactionMatch.Success)
        return RepoNodeBranch.SignTransaction;
      
      if (dataTransactionMatch.Success)
        return RepoNodeBranch.DataTransaction;
      
      if (change.Subject.StartsWith("/cards"))
        return RepoNodeBranch.Cards;
        
      if (change.Subject.StartsWith("/readers"))
        return RepoNodeBranch.Readers;

      return RepoNodeBranch.Other;
    }
    
    /// <summary>
    /// Only signatures still in the New state are handled. Their Card is rewritten to a /cards/
    /// repository path taken from the change subject before they are offered to a window.
    /// </summary>
    private void OnNewSignature(RepositoryChange change, Match signatureMatch)
    {
      var nodePath = change.Subject;

      // Read the signature
      var signature = _client?.Read<Signature>(nodePath);
      if (signature is not {State: State.New})
        return;
      
      // Change card to be uri of repositoty
      var cardReference = signatureMatch.Groups["card"].Value;
      signature.Card = cardReference != null ? RepoPath.Combine("/cards", cardReference) : "";

      var processedSignature = OnNewSignature(signature);
      // Deferred; OnTimer retries it from the stack on later ticks.
      if (!processedSignature)
        _unprocessedSignatures.Push(signature);
    }

    /// <summary>
    /// Returns false only when the signature should be retried later: no application yet, no
    /// context, an unknown card, no desktop lifetime, or an open window that refused it. A rejected
    /// card counts as handled.
    /// </summary>
    private static bool OnNewSignature(Signature signature)
    {
      // With no SignatureWindow open, a new window is built for the card found in a fresh
      // snapshot, made the main window and shown centered. Otherwise the signature is offered to
      // the open window's view model, which decides the result, and that window is activated.
      var result = true;
      if (signature.State != State.New)
        return result;
      
      // Cannot handle if main window is still not created; retried later
      if (Avalonia.Application.Current == null)
        return false;
      
      if (Avalonia.Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
      {
        // Only the first SignatureWindow is used, even if several are open.
        var signatureWindow = desktop.Windows.Where(v => v is SignatureWindow).FirstOrDefault() as SignatureWindow;
        var showMainWindow = false;
        if (signatureWindow == null)
        {
          showMainWindow = true;
          var cloudSignerContext = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
          if (cloudSignerContext == null)
            return false;

          // A new snapshot is built here because this method is static and cannot use the cached
          // one.
          var repoSnapshot = new RepoSnapshot(cloudSignerContext);
          var card = repoSnapshot.Cards
            .Where(v => v.NodePath.CompareTo(signature.Card) == 0)
            .FirstOrDefault();
          if (card == null)
            return false;
          
          var signTransactionWindowViewModel = new SignTransactionWindowViewModel(card);
          if (!signTransactionWindowViewModel.AcceptSignature(signature))
          {
            // Card is invalid
            result = true;
            return result;
          }

          result = true;
          signatureWindow = new SignatureWindow {DataContext = signTransactionWindowViewModel};
        }

        // The signature window becomes the desktop main window in both branches.
        desktop.MainWindow = signatureWindow;
        if (showMainWindow)
        {
          signatureWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
          signatureWindow.Show();
        }
        else
        {
          if (signatureWindow.DataContext is ISignTransactionWindowViewModel model)
            result = model.AcceptSignature(signature);
        
          signatureWindow.Activate();
        }

        return result;
      }

      return false;
    }

    private static void OnUpdateRepoChangedWindows(RepositoryChange change, RepoNodeBranch branch, RepoSnapshot snapshot)
    {
      // Update repo change event for all given views (IRepoChangedNotification)
      if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
      {
        // Copied to a list before the loop so the window collection is not enumerated while models
        // handle the change.
        var windows = desktop.Windows.Where(v => v.DataContext is IRepoChangedNotification).ToList();
        foreach (var repoWindow in windows)
        {
          if (repoWindow.DataContext is IRepoChangedNotification model)
            model.OnRepoChanged(change, branch, snapshot);
        }
      }

    }
    
    /// <summary>
    /// These return empty arrays rather than null when there is no client.
    /// </summary>
    public Card[] GetAllCards()
    {
      return _client?.GetCards() ?? [];
    }

    public Provider[] GetAllProviders()
    {
      return _client?.GetProviders() ?? [];
    }

    public Reader[] GetAllReaders()
    {
      return _client?.GetReaders() ?? [];
    }
    
    /// <summary>
    /// True only when a cache service is registered and reports a transaction in progress.
    /// </summary>
    public bool IsTransactionInProgress()
    {
      var cachedModel = ServicesRegistry.ServiceProvider.GetService<ICacheService>();
      return cachedModel != null && cachedModel.IsAnyTransactionProcessing();
    }

    public bool IsServerDisconnected()
    {
      return !_connected;
    }

    public bool IsAttentionRequired()
    {
      return _attentionRequired;
    }

    public bool IsAnyProviderDisconnected()
    {
      return _anyProviderDisconnected;
    }
    
    /// <summary>
    /// The flag changes immediately, but the forced sync for a connect runs only when OnTimer
    /// dequeues the event.
    /// </summary>
    public void SetConnected(bool connected)
    {
      _connected = connected;

      _repoEvents.Enqueue(connected ? RepoEvent.Connected : RepoEvent.Disconnected);
    }

    public void SetRepositoryStarted(bool started)
    {
      _repoStarted = started;
      
      _repoEvents.Enqueue(started ? RepoEvent.Started : RepoEvent.Stopped);
    }

    public bool IsRepositoryStarted()
    {
      return _repoStarted;
    }

    /// <summary>
    /// Defaults to 1 when the card or its provider cannot be read. There is no try here, so client
    /// exceptions reach the caller.
    /// </summary>
    public int GetMaxHashCountByCard(string cardPath)
    {
      var card = _client?.Read<Card>(cardPath);
      if (card == null)
        return 1;

      var provider = _client?.Read<Provider>(card.Provider);
      if (provider == null)
        return 1;

      return provider.MaxHashCount;
    }

    /// <summary>
    /// Checks run in priority order and the first match wins. For example, a started and connected
    /// repository with a transaction in progress and a disconnected provider shows
    /// ConfirmationRequired.
    /// </summary>
    private void UpdateTrayStatus()
    {
      // Search for a tray view model that can show the application state
      var trayViewModel = ServicesRegistry.ServiceProvider.GetService<ITrayViewModel>();
      if (trayViewModel == null)
        return;

      if (!IsRepositoryStarted())
      {
        trayViewModel.AppState = CloudSignerState.Starting;
        return;
      }
      
      if (IsServerDisconnected())
      {
        trayViewModel.AppState = CloudSignerState.Disconnected;
        return;
      }
      
      if (IsTransactionInProgress())
      {
        trayViewModel.AppState = CloudSignerState.ConfirmationRequired;
        return;
      }
      
      if (IsAnyProviderDisconnected())
      {
        trayViewModel.AppState = CloudSignerState.ProviderDisconnected;
        return;
      }

      if (IsAttentionRequired())
      {
        trayViewModel.AppState = CloudSignerState.AttentionRequired;
        return;
      }
      
      trayViewModel.AppState = CloudSignerState.Normal;
    }
    /// <summary>
    /// A blank or whitespace OTT removes the card's entry; any other value replaces it.
    /// </summary>
    public void CacheOtt(string card, string ott)
    {
      if (string.IsNullOrWhiteSpace(ott))
      {
        _ottCache.Remove(card);
        return;
      }
      _ottCache[card] = ott;
    }

    /// <summary>
    /// On a miss, ott is set to an empty string rather than null.
    /// </summary>
    public bool HasOttCached(string card, out string ott)
    {
      if (_ottCache.TryGetValue(card, out var value))
      {
        ott = value;
        return true;
      }

      ott = "";
      return false;
    }
  }
}
