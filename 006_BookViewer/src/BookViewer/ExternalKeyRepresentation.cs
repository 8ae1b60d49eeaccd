using System.Diagnostics.Contracts;

using BookFramework;

namespace BookViewer
{
	/// <summary>
	/// Unknown is the default value. GetContainerVersion returns Unsupported for any version string
	/// it does not recognise.
	/// </summary>
	enum JallelixContainerVersion
	{
		Unknown,
		Legacy,
		Version2,
		Version3,
		Version4_00,
		Version4_10,
		Version4_20,
		Version5_00,
		Unsupported,
	}

	interface IKeyStore
	{
		void StoreKey(BookId bookId, LordaDor.Exchange.IKeyRepresentation keyRepr);

		LordaDor.Exchange.IKeyRepresentation GetKey(BookId bookId);

		void RemoveKey(BookId bookId);

		void StoreKeyDetails(BookId bookId, string xmdfKey, string iSeriesEncKey);
	}

	/// <summary>
	/// Same operations as IKeyStore, but keyed by file path instead of BookId.
	/// </summary>
	interface IKeyStoreByPath
	{
		void StoreKey(string filepath, LordaDor.Exchange.IKeyRepresentation keyRepr);

		LordaDor.Exchange.IKeyRepresentation GetKey(string filepath);

		void RemoveKey(string filepath);
	}
}
