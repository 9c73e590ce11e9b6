/*
 * Declares a receiver of repository changes. Each change comes with the affected branch and a
 * repository snapshot, and a proxy of the same type can be injected.
 */
using CloudSigner.DataModel;
using CloudSignerNg.Models;

namespace CloudSignerNg.Interfaces;

public interface IRepoChangedNotification
{
    void InjectProxy(IRepoChangedNotification proxy);
    void OnRepoChanged(RepositoryChange change, RepoNodeBranch branch, RepoSnapshot snapshot);
}
