/*
 * Declares the central application context over the repository. It creates, updates and deletes
 * cards, opens and closes data and sign transactions, caches ott values per card and answers
 * status queries such as connection or attention state. A repository client is supplied through
 * SetRepoClient. Repository changes and timer ticks are pushed in through OnRepositoryChange and
 * OnTimer.
 */
using CloudSigner.DataModel;
using CloudSigner.RepoClient;

namespace CloudSignerNg.Interfaces;

public interface ICloudSignerContext
{
    void CreateCard(string nodePath, Card card);
    void UpdateCardLabel(Card card);
    DataTransaction CreateCardSynchronizationTransaction(Card card, string ott);
    DataTransaction GetDataTransaction(string nodePath);

    void SetRepoClient(IRpcRepoClient client);

    void CheckSyncRequired(bool force);

    void CheckCardSyncRequired(Card card);
    void CheckProviderSyncRequired(Provider provider);

    SignTransaction CreateSignTransaction(IReadOnlyList<Signature> signatures, string ott);
    SignTransaction GetSignTransaction(string nodePath);
    void FinishTransaction(SignTransaction transaction);

    /// <summary>
    /// The error parameter defaults to null, so callers can close a transaction by passing only the
    /// signatures, transaction and state.
    /// </summary>
    void CloseSignTransaction(IReadOnlyList<Signature> signatures,
        SignTransaction transaction, State state, Error? error = null);

    void InsertRemoveVirtualCard(Card card);
    bool IsVirtualCardInserted(Card card);

    void DeleteCard(string nodePath);

    string GenerateNewId(string nodePath);

    RepoSnapshot GetRepoSnapshot();
    Card[] GetAllCards();
    Provider[] GetAllProviders();
    Reader[] GetAllReaders();

    void CacheOtt(string card, string ott);
    /// <summary>
    /// Returns whether an ott is cached for the card and hands it back through the out parameter.
    /// </summary>
    bool HasOttCached(string card, out string ott);

    void SetRepositoryStarted(bool started);
    void SetConnected(bool connected);

    bool IsRepositoryStarted();
    bool IsTransactionInProgress();
    bool IsServerDisconnected();
    bool IsAttentionRequired();

    int GetMaxHashCountByCard(string cardPath);
    
    void OnRepositoryChange(RepositoryChange change);
    void OnTimer();
}
