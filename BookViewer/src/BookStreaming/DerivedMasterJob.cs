/*
 * A MasterJob variant that keeps its key in the sub store for its extension instead of the master
 * store, keyed by BookUID rather than BookId.
 */
using BookFramework;
using BookFramework.Download;
using LordaDor.Exchange;
using BookViewer;

namespace BookStreaming
{
	/// <summary>
	/// 複数ファイル形式作品ジョブ(EPUB-OCF)
	/// </summary>
	class DerivedMasterJob : MasterJob
	{
		internal static MasterJob CreateDerivedJob(string title, IKeyRepresentation key, string url, string localDirectory, string commandParameter)
		{
			return new DerivedMasterJob(title, key, url, localDirectory, commandParameter);
		}

		public DerivedMasterJob(string title, IKeyRepresentation key, string url, string localDirectory, string commandParameter)
			: base(title, key, url, localDirectory, commandParameter)
		{
		}

		/// <summary>
		/// ボディ作成前の作品情報登録
		/// </summary>
		public override void PreCreateNewRecord()
		{
			var store = KeyStoreResolver.GetSubStore(this.Ext);
			if (store != null)
			{
				// When no sub store is resolved for the extension, nothing is stored; removal
				// below has the same guard.
				store.StoreKey(this.BookUID, this.book_key);
			}
		}

		/// <summary>
		/// ボディ確認後、整合確認後の作品情報書き込み
		/// </summary>
		/// <param name="bookId"></param>
		public override void PostCompleteRecord(BookId bookId)
		{
			var store = KeyStoreResolver.GetSubStore(this.Ext);
			if (store != null)
			{
				// Removal uses BookUID, as the store call above does, rather than the bookId
				// argument.
				store.RemoveKey(this.BookUID);
			}
		}
	}
}
