using System.Diagnostics.Contracts;

using BookFramework;

namespace BookViewer
{
	/// <summary>
	/// Unknown is the default value. GetFormatVersion returns Unsupported for any version string
	/// it does not recognise.
	/// </summary>
	enum JallelixContainerVersion
	{
		Unknown,
		Version100,
		Version100Minor500,
		Version200,
		Version300,
		Version400,
		Version410,
		Version420,
		Version500,
		Unsupported,
		Latest,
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
