/*
 * Keeps session selection state in memory: the selected card path, the selected certificate and
 * key ids for each card, a cached OTT string for each card, and a list of transactions holding at
 * most one per card. Selections are keyed by card path and are overwritten by later calls. Clear
 * resets all of this state at once.
 */
using CloudSigner.DataModel;
using CloudSignerNg.Exceptions;
using CloudSignerNg.Interfaces;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace CloudSignerNg.Services
{
	internal class CacheService : ICacheService
	{
		// Private static data
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		// Private data
		private string _selectedCard = "";

		private readonly Dictionary<string, string> _selectedCertificates = [];
		private readonly Dictionary<string, string> _selectedKeys = [];
		private readonly Dictionary<string, string> _ottCache = [];

		private readonly List<ITransaction> _transactions = [];

		public void Clear()
		{
			_selectedCard = "";
			_selectedCertificates.Clear();
			_selectedKeys.Clear();
			_transactions.Clear();
			_ottCache.Clear();
		}

		public void SelectCard(string path)
		{
			_selectedCard = path;
		}

		public bool IsCardSelected(string path)
		{
			// Before any SelectCard the stored path is empty, so only an empty path matches.
			return path.CompareTo(_selectedCard) == 0;
		}

		public void SelectCertificate(string card, string path)
		{
			// Assigning through the indexer overwrites any earlier choice for the same card.
			_selectedCertificates[card] = path;
		}

		public string? GetSelectedCertificateId(string card)
		{
			// Returns null when no certificate has been selected for that card.
			return _selectedCertificates.TryGetValue(card, out var path) ? path : null;
		}

		public void SelectKey(string card, string path)
		{
			_selectedKeys[card] = path;
		}

		public string? GetSelectedKeyId(string card)
		{
			return _selectedKeys.TryGetValue(card, out var path) ? path : null;
		}

		public void AddTransactionIfNew(ITransaction transaction)
		{
			// Transactions are matched by Card. A second transaction for a card that is already
			// present is dropped, not merged; UpdateTransaction replaces it.
			if (_transactions.Where(v => v.Card.CompareTo(transaction.Card) == 0).FirstOrDefault() != null)
				return;

			_transactions.Add(transaction);
		}

		public void UpdateTransaction(ITransaction transaction)
		{
			var tran = _transactions.Where(v => v.Card.CompareTo(transaction.Card) == 0).FirstOrDefault();
			if (tran == null)
			{
				Logger.Warn("Transaction not found and cannot be updated: " + transaction.Card);
				return;
			}

			// Replaces the entry in place and keeps the old entry's position in the list.
			_transactions[_transactions.IndexOf(tran)] = transaction;
		}

		public bool IsAnyTransactionProcessing()
		{
			// True when any stored transaction is Processing; false for an empty list.
			return _transactions.Any(v => v.State == State.Processing);
		}

		public void CacheOtt(string card, string ott)
		{
			// Passing null removes the card's entry rather than storing null, so GetCachedOtt then
			// returns null.
			if (ott == null)
			{
				_ottCache.Remove(card);
				return;
			}

			_ottCache[card] = ott;
		}

		public string? GetCachedOtt(string card)
		{
			if (_ottCache.TryGetValue(card, out string? ott))
				return ott;

			return null;
		}
	}
}
