/*
 * Code Contracts class for IKeyStore. Every method requires a set BookId, StoreKey needs a
 * non-null key, and StoreKeyDetails needs a non-empty xmdfKey.
 */
using System.Text.RegularExpressions;
using System.Diagnostics.Contracts;

namespace BookStreaming
{
	[ContractClassFor(typeof(BookViewer.IKeyStore))]
	internal abstract class KeyStoreBase : BookViewer.IKeyStore
	{
		void BookViewer.IKeyStore.StoreKey(BookFramework.BookId bookId, LordaDor.Exchange.IKeyRepresentation keyRepr)
		{
			Contract.Requires(bookId.IsSet);
			Contract.Requires(keyRepr != null);
		}

		LordaDor.Exchange.IKeyRepresentation BookViewer.IKeyStore.GetKey(BookFramework.BookId bookId)
		{
			Contract.Requires(bookId.IsSet);
			return new BookViewer.HexKeyRepresentation(null);
		}

		void BookViewer.IKeyStore.RemoveKey(BookFramework.BookId bookId)
		{
			Contract.Requires(bookId.IsSet);
		}

		void BookViewer.IKeyStore.StoreKeyDetails(BookFramework.BookId bookId, string xmdfKey, string iSeriesEncKey)
		{
			Contract.Requires(bookId.IsSet);
			Contract.Requires(!string.IsNullOrEmpty(xmdfKey));
			// iSeriesEncKey may be null; otherwise it must be exactly 32 hex digits of either
			// case, which is 16 bytes written as hex.
			Contract.Requires((iSeriesEncKey == null) || Regex.IsMatch(iSeriesEncKey,
						"^[0-9a-fA-F]{32}$"));
		}
	}
}
