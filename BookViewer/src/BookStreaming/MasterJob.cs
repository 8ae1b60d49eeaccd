/*
 * Represents a work made of several downloadable files. The master item adopts its sub items and
 * derives the work's book ID and local file name from its key, language and URL. It also records
 * the URLs and titles of the .lna, .ebx and .ebz items. AttachSubJobs must run before any local
 * path is asked for, because this item and its sub items both take their file name from the guide
 * it sets. The key is registered in the master store before the body is created and removed once
 * the body is confirmed.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using BookFramework;
using BookFramework.Download;
using LordaDor.Exchange;
using LordaDor;
using BookViewer;

namespace BookStreaming
{
	/// <summary>
	/// 複数ファイル形式作品ジョブ
	/// </summary>
	class MasterJob : DownloadItem, IMasterJob
	{
		internal MasterJob(string title, IKeyRepresentation key, string url, string localDirectory, string commandParameter)
			: base(title, url, localDirectory, commandParameter)
		{
			this.file_urls = new AdditionalFiles();
			this.sub_queue = new List<IJob>();
			this.book_key = key;
		}

		internal static MasterJob CreateMasterJob(string title, IKeyRepresentation key, string url, string localDirectory, string commandParameter)
		{
			return new MasterJob(title, key, url, localDirectory, commandParameter);
		}

		#region IMasterJob メンバ

		/// <summary>
		/// ダウンロード対象ジョブキュー
		/// </summary>
		public List<IJob> SubQueue
		{
			get { return this.sub_queue; }
			private set { this.sub_queue = value; }
		}

		public string SerialData { get; set; }

		public string ConditionModDate { get; set; }

		#endregion

		internal string GetLocalFileName()
		{
			return this.__file_name_guide;
		}

		/// <summary>
		/// ファイル名ガイド優先
		/// フォーマット：[作品ID][.言語コード]
		/// </summary>
		private string __file_name_guide;
		private void SetFileNameGuide(string value)
		{
			this.__file_name_guide = value;
		}

		/// <summary>
		/// Each item is first pointed back at this job, so its LocalFilePath resolves through this
		/// job's file name guide. Example: work ID "abc" with language "en" gives the guide
		/// "abc.en"; when BookId has no language, the guide is just "abc".
		/// </summary>
		internal void AttachSubJobs(List<DownloadItem> items, string lang, string title)
		{
			items.ForEach(this.AssignMaster);
			this.SubQueue = items.Cast<IJob>().ToList();

			var urlInfo = new UrlInfo(this.Url);
			// A passed lang wins. Otherwise the language comes from the URL when HasLangOrQuery() is
			// true, and is null if not.
			var langCode = lang ?? (urlInfo.HasLangOrQuery() ? urlInfo.GetLangCode() : null);
			// A null title keeps the current one.
			this.Title = title ?? this.Title;

			//作品ID加工
			this.BookId = new BookId(this.book_key.BookId.ToString(), langCode);
			//ファイル名ガイドを決定
			this.SetFileNameGuide(urlInfo.GetWorkId() + (this.BookId.HasLang ? "." + this.BookId.Lang : string.Empty));

			// Only .lna, .ebx and .ebz items are recorded, matched case-insensitively; items with
			// other extensions are still queued but not recorded here.
			foreach (var item in items)
			{
				if (string.Equals(item.Ext, ".lna", StringComparison.OrdinalIgnoreCase))
				{
					this.file_urls.SetLnaUrl(item.Url);
					this.file_urls.SetLnaTitle(item.Title);
				}
				else if (string.Equals(item.Ext, ".ebx", StringComparison.OrdinalIgnoreCase))
				{
					this.file_urls.SetEbxUrl(item.Url);
					this.file_urls.SetEbxTitle(item.Title);
				}
				else if (string.Equals(item.Ext, ".ebz", StringComparison.OrdinalIgnoreCase))
				{
					this.file_urls.SetEbzUrl(item.Url);
					this.file_urls.SetEbzTitle(item.Title);
				}
			}
		}

		/// <summary>
		/// 作品ID決定メソッドオーバーライド
		/// </summary>
		protected override string ComputeLocalName()
		{
			return this.GetLocalFileName();
		}

		protected override void ProcessDownloadStream(Stream stream)
		{
		}

		protected override void WriteKeyData(Stream stream)
		{
			if (this.book_key != null)
			{
				// A key is written only for .ebix or .ebipre, compared case-sensitively, and never
				// when book_key is null.
				if (this.Ext == ".ebix" || this.Ext == ".ebipre")
				{
					BookKeyWriter.WriteVersion4Key(stream, this.book_key);
				}
			}
		}

		/// <summary>
		/// Text form of the recorded .lna, .ebx and .ebz entries, as produced by
		/// AdditionalFiles.Format.
		/// </summary>
		public string AdditionalFilesString { get { return this.file_urls.Format(); } }

		/// <summary>
		/// ボディ作成前の作品情報登録
		/// </summary>
		public virtual void PreCreateNewRecord()
		{
			var store = KeyStoreResolver.GetMasterStore(this.Ext);
			if (store != null)
			{
				store.StoreKey(this.BookId, this.book_key);
			}
		}

		/// <summary>
		/// ボディ確認後、整合確認後の作品情報書き込み
		/// </summary>
		/// <param name="bookId"></param>
		public virtual void PostCompleteRecord(BookId bookId)
		{
			var store = KeyStoreResolver.GetMasterStore(this.Ext);
			if (store != null)
			{
				// Removes by the bookId passed in, whereas PreCreateNewRecord stores under this
				// job's own BookId.
				store.RemoveKey(bookId);
			}
		}

		protected IKeyRepresentation book_key;
		List<IJob> sub_queue;

		private AdditionalFiles file_urls;

		private void AssignMaster(DownloadItem item)
		{
			item.SetMasterJob(this);
		}
	}
}
