/*
 * Declares a per-card cache of selections, tracked transactions and cached ott strings, with Clear
 * to reset it.
 */
using CloudSigner.DataModel;

namespace CloudSignerNg.Interfaces;

public interface ICacheService
{
    void Clear();
    
    void SelectCard(string path);
    bool IsCardSelected(string path);
    
    /// <summary>
    /// Certificate and key selections are stored per card, so the card argument decides which
    /// card's selection is set or read.
    /// </summary>
    void SelectCertificate(string card, string path);
    string GetSelectedCertificateId(string card);
    
    void SelectKey(string card, string path);
    string GetSelectedKeyId(string card);

    void AddTransactionIfNew(ITransaction transaction);
    void UpdateTransaction(ITransaction transaction);
    bool IsAnyTransactionProcessing();

    void CacheOtt(string card, string ott);
    string GetCachedOtt(string card);
}
