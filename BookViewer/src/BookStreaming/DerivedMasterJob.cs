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
		/// <summary>
		/// Returned as MasterJob, so callers reach the overrides only through virtual calls.
		/// </summary>
		internal static MasterJob CreateDerivedJob(string title, IKeyRepresentation book_id, string file_url_master, string info_url_master, string h_url_master)
		{
			return new DerivedMasterJob(title, book_id, file_url_master, info_url_master, h_url_master);
		}

		public DerivedMasterJob(string title, IKeyRepresentation book_id, string file_url_master, string info_url_master, string h_url_master)
			: base(title, book_id, file_url_master, info_url_master, h_url_master)
		{
		}

		/// <summary>
		/// ボディ作成前の作品情報登録
		/// </summary>
		public override void PreCreateNewRecord()
		{
			// Uses the sub store keyed by BookUID instead of BookId.
			var ex = KeyStoreResolver.GetSubStore(this.Ext);
			if (ex != null)
			{
				ex.StoreKey(this.BookUID, this.book_id);
			}
		}

		/// <summary>
		/// ボディ確認後、整合確認後の作品情報書き込み
		/// </summary>
		/// <param name="bookId"></param>
		public override void PostCompleteRecord(BookId bookId)
		{
			var ex = KeyStoreResolver.GetSubStore(this.Ext);
			if (ex != null)
			{
				// The bookId argument is not used. Removal uses BookUID, the same key
				// PreCreateNewRecord stored under.
				ex.RemoveKey(this.BookUID);
			}
		}
	}
}
