/*
 * Forwards repository change notifications to a proxy injected later. Calls made before
 * InjectProxy are dropped, and a later injection replaces the earlier target.
 */
using CloudSignerNg.Interfaces;
using CloudSignerNg.Models;
using System.Runtime.CompilerServices;

namespace CloudSignerNg.Services
{
	class RepoChangedNotificationService : IRepoChangedNotification
	{
		IRepoChangedNotification? repoChange = null;

		public void InjectProxy(IRepoChangedNotification proxy)
		{
			repoChange = proxy;
		}

		public void OnRepoChanged(CloudSigner.DataModel.RepositoryChange change, RepoNodeBranch branch, RepoSnapshot snapshot)
		{
			repoChange?.OnRepoChanged(change, branch, snapshot);
		}
	}
}
