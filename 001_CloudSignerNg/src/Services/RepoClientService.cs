/*
 * Holds an RPC repository client set through Initialize, checks the types of repository changes,
 * and looks up repository nodes by path.
 */
using CloudSigner.DataModel;
using CloudSigner.RepoClient;
using CloudSignerNg.Exceptions;
using CloudSignerNg.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CloudSignerNg.Services
{
	class RepoClientService : IRepoClientService
	{
		private IRpcRepoClient? client;
		private List<RepoNode> nodes = [];

		/// <summary>
		/// Public, so the DI container can create the singleton.
		/// </summary>
		public RepoClientService()
		{
		}

		public void Initialize(IRpcRepoClient client)
		{ 
			this.client = client;
		}

		public void OnRepositoryChange(RepositoryChange change)
		{
			// Unknown, Reset, Remove and Update changes all return without effect. Any other
			// change type throws CloudSignerException.
			if (change.TypeOfChange == ChangeType.Unknown)
				return;

			if (change.TypeOfChange == ChangeType.Reset)
				return;

			if (change.TypeOfChange == ChangeType.Remove)
				return;

			if (change.TypeOfChange != ChangeType.Update)
				throw new CloudSignerException("Unexpected type of repo node change!");
		}

		/// <summary>
		/// Matches NodePath exactly and casts with as, so a missing path and a node of another type
		/// both give null.
		/// </summary>
		public T? GetSingleOrNull<T>(string path) where T : class
			=> nodes.Where(v => v.NodePath.CompareTo(path) == 0).FirstOrDefault() as T;
	}
}
