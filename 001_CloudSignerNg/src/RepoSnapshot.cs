/*
 * Takes the cards, readers and providers from an ICloudSignerContext once, in the constructor. The
 * properties then return those lists without querying the context again.
 */
using CloudSigner.DataModel;
using System.Collections.Generic;
using CloudSignerNg.Interfaces;

public class RepoSnapshot
{
    private readonly IReadOnlyList<Card> _cards;
    private readonly IReadOnlyList<Reader> _readers;
    private readonly IReadOnlyList<Provider> _providers;
    
    public RepoSnapshot(ICloudSignerContext ctx)
    {
        _cards = ctx.GetAllCards();
        _readers = ctx.GetAllReaders();
        _providers = ctx.GetAllProviders();
    }
    
    public IReadOnlyList<Card> Cards => _cards;
    public IReadOnlyList<Reader> Readers => _readers;
    public IReadOnlyList<Provider> Providers => _providers;
}
