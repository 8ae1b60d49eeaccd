/*
 * Two key-store contracts: IKeyStore keys stored keys by BookId and also takes raw key strings
 * through StoreKeyDetails, while IKeyStoreByPath keys them by file path.
 */
using System.Diagnostics.Contracts;

using BookFramework;

namespace BookViewer
{
	interface IKeyStore
	{
		void StoreKey(BookId bookId, LordaDor.Exchange.IKeyRepresentation keyRepr);

		LordaDor.Exchange.IKeyRepresentation GetKey(BookId bookId);

		void RemoveKey(BookId bookId);

		void StoreKeyDetails(BookId bookId, string xmdfKey, string iSeriesEncKey);
	}

	interface IKeyStoreByPath
	{
		void StoreKey(string filepath, LordaDor.Exchange.IKeyRepresentation keyRepr);

		LordaDor.Exchange.IKeyRepresentation GetKey(string filepath);

		void RemoveKey(string filepath);
	}
}
