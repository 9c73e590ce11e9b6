/*
 * Declares a service that is initialized with a repository client, receives repository changes,
 * and returns the single object of type T at a path or null.
 */
using CloudSigner.DataModel;
using CloudSigner.RepoClient;

namespace CloudSignerNg.Interfaces;

public interface IRepoClientService
{
    void Initialize(IRpcRepoClient client);
    void OnRepositoryChange(RepositoryChange change);

    T? GetSingleOrNull<T>(string path) where T : class;
}
