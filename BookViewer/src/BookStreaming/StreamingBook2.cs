/*
 * Presents a book file that is still downloading as a readable XmdfBook. The header is copied into
 * a temporary file store first; body data arriving in buffers is then written at each page's
 * offset and tracked in a per-page loaded map. Callers feed it through OnCopy until the header is
 * in, then OnInitialized to build the map and mark it ready, then OnBodyStreamActivate, then
 * OnBodyCopy or UpdateBodyStream for each body buffer. Missing-range requests, completion and
 * errors reach observers through a Subject, and once stopped none of these is raised until
 * DownloadStateInitialize clears the flag. Each instance sits in the shared StreamingBooks.Books
 * list from construction until disposal, and its store is closed only after both disposal and
 * dereferencing.
 */
using BookViewer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using BookFramework;
using LordaDor;

namespace BookStreaming
{
	class StreamingBook2 : XmdfBook, IBookStreaming
	{
		enum BookState
		{
			initial,
			ready,
		}

		BookState s_state;
		List<bool> page_loaded;
		bool r_init;
		bool file_store_closed;
		StreamingBook.TempFileStore file_store;
		string book_id_text;
		bool body_active;
		int d_start;
		bool stopped;
		bool dereferenced;
		Subject<Tuple<int, long, int, int>> t_subject;
		bool disposed;

		public bool[] GetPageLoadMap()
		{
			// Returns a copy, so callers can read it without holding the lock.
			lock (((ICollection)this.page_loaded).SyncRoot)
			{
				return this.page_loaded.ToArray();
			}
		}

		public void SetPageLoadMap(bool[] pageLoadMap)
		{
			lock (((ICollection)this.page_loaded).SyncRoot)
			{
				// Replaces the whole map; its length then sets the page count used by every later
				// index check.
				this.page_loaded.Clear();
				this.page_loaded.AddRange(pageLoadMap);
			}
		}

		public bool GetHeaderInitialized()
		{
			return this.r_init;
		}

		/// <summary>
		/// Clears the stop flag so observers can be notified again; the page map and header flag
		/// are kept.
		/// </summary>
		public void DownloadStateInitialize()
		{
			this.s_state = BookState.initial;
			this.stopped = false;
		}

		public override string ID
		{
			get { return this.book_id_text; }
		}

		internal StreamingBook2(string filePath, BookId bookId)
			: base(filePath)
		{
			this.page_loaded = new List<bool>();
			this.file_store = new StreamingBook.TempFileStore();
			this.t_subject = new Subject<Tuple<int, long, int, int>>();
			this.book_id_text = bookId.ToString();

			this.s_state = BookState.initial;

			lock (((ICollection)StreamingBooks.Books).SyncRoot)
			{
				StreamingBooks.Books.Add(this);
			}
		}

		public void OnSetFileLength(long length)
		{
			this.SetFileSize((uint)length);
		}

		/// <summary>
		/// True while the header part is still arriving. Once it is whole, as in StreamingBook, the
		/// key is asked for, the header part is copied into the file store and the book is opened
		/// on it; from then on, false.
		/// </summary>
		public bool OnCopy(Stream buffer, Action onWriteKey)
		{
			if (this.r_init)
			{
				return false;
			}
			lock (buffer)
			{
				if (!StreamingBook.WaitingForkeyWriteJallelixTimerDataBlock(buffer, out var headerEnd))
				{
					return true;
				}
				// The key callback runs before the header is copied and the book's path is
				// switched to the store file.
				onWriteKey();
				this.file_store.WriteRange(buffer, headerEnd, this.fileSize);
				this.OnFilePathChanged(this.file_store.GetPath());
				this.r_init = true;
			}
			return false;
		}

		/// <summary>
		/// Hands the body to UpdateBodyStream once the body stream is active; returns the bytes
		/// it took, or 0.
		/// </summary>
		public int OnBodyCopy(Stream buffer, long position, Action onWriteKey)
		{
			if (!this.BodyStreamActive)
			{
				return 0;
			}
			var next = this.UpdateBodyStream(this.DownloadStartPage, buffer, position, true);
			// With cont set to true, UpdateBodyStream never returns a missing range. Item1 is the
			// buffer length when new pages were written, and 0 when nothing new was written, after
			// completion, or when stopped.
			return next == null ? 0 : next.Item1;
		}

		public void SetFileStream(string temporaryFilePath)
		{
			this.file_store.AttachFile(temporaryFilePath);
		}

		public FileStream GetFileStream()
		{
			return this.file_store.GetStream();
		}

		public void DownloadCancelled()
		{
			this.file_store.SetTemporary(true);
		}

		public void OnInitialized(Stream buffer, bool[] downloadedPages)
		{
			// As in StreamingBook: the map of pages already downloaded when one is given, else one
			// unloaded flag per page record of the book.
			this.SetPageLoadMap(downloadedPages ?? new bool[this.GetPageRecordCount()]);
			
			this.s_state = BookState.ready;
		}


		public void OnFileLockClear(Stream buffer, bool[] downloadedPageadMap)
		{
		}

		private bool BodyStreamActive
		{
			get { return this.body_active; }
			set { this.body_active = value; }
		}

		private int DownloadStartPage
		{
			get { return this.d_start; }
			set { this.d_start = value; }
		}

		public void OnBodyStreamActivate(int start)
		{
			this.BodyStreamActive = true;
			this.DownloadStartPage = start;
		}

		/// <summary>
		/// ダウンロード進捗報告
		/// </summary>
		/// <param name="start">更新開始ページ</param>
		/// <param name="buffer">バッファ</param>
		/// <param name="position">バッファ中ボディ位置</param>
		/// <param name="cont">初期化完了通知を抑止</param>
		public Tuple<int, long, int, int> UpdateBodyStream(int start, Stream buffer, long position, bool cont)
		{
			//中止
			if (this.IsStopped())
			{
				return null;
			}

			// A null end returns without writing anything or marking any page.
			var end = this.FindLastPageIndex(start, position + buffer.Length);
			if (end == null)
			{
				return null;
			}

			// True only when at least one page in start..end is not loaded yet. Data for pages
			// already marked is not written again.
			var hasUnloadedPage = false;
			lock (((ICollection)this.page_loaded).SyncRoot)
			{
				// Example: start 3 and end 5, with pages 3 and 4 loaded and page 5 not: the flag
				// is set and the whole buffer is written again, covering pages 3 and 4 as well.
				for (var i = start; i <= end; i++)
				{
					if (!this.page_loaded[i])
					{
						hasUnloadedPage = true;
					}
				}
			}

			var write_size = 0;
			if (hasUnloadedPage)
			{
				lock (buffer)
				{
					lock (this.file_store)
					{
						// Locks are taken buffer first, then file store; keep this order in any
						// code that needs both.
						this.file_store.WriteFrom(buffer, this.GetLocalOffset(start) + position);
					}
				}

				// The pages count as loaded only once their data is in the store.
				lock (((ICollection)this.page_loaded).SyncRoot)
				{
					for (var i = start; i <= end; i++)
					{
						this.page_loaded[i] = true;
					}
				}

				//同期済みサイズ
				write_size = (int)buffer.Length;
			}

			bool allPagesLoaded;
			lock (((ICollection)this.page_loaded).SyncRoot)
			{
				// An empty map counts as all loaded, since All is true on an empty list.
				allPagesLoaded = this.page_loaded.All(g => g);
			}

			//全ページ完了
			if (allPagesLoaded)
			{
				// Completion fires only once, because NotifyCompleted sets the stop flag. If
				// flushing throws, observers get OnError instead and completion is not signalled.
				try
				{
					this.FlushFileStore();
					this.NotifyCompleted();
				}
				catch (Exception ex)
				{
					this.OnError(ex);
				}

				return null;
			}
			//本体不完全
			else
			{
				//今回が全ページ報告で無かったら
				if (!cont)
				{
					//次位置通知
					var next = this.FindNextMissingRange(start);
					if (next == null)
					{
						//未着手
						return this.FindNextMissingRange(0);
					}

					return next;
				}

				//次位置通知
				return new Tuple<int, long, int, int>(write_size, 0, 0, 0);
			}
		}

		internal override bool LoadBookHeader()
		{
			return this.IsAvailable;
		}

		/// <summary>
		/// A page is readable only when the book is ready, the body stream is active and its loaded
		/// flag is set; an index outside the map throws.
		/// </summary>
		protected override bool ValidatePage(int page)
		{
			if (!this.IsAvailable)
			{
				return false;
			}

			if (!this.BodyStreamActive)
			{
				return false;
			}

			lock (((ICollection)this.page_loaded).SyncRoot)
			{
				return this.page_loaded[page];
			}
		}

		public bool IsAvailable
		{
			get { return this.s_state == BookState.ready; }
		}

		/// <summary>
		/// 渡したページ以降で未達成状態のページを検索するメソッド
		/// </summary>
		/// <param name="lookup_start">開始ページ</param>
		/// <returns>pos リクエスト再送要求位置, size リクエストサイズ, write_offset ファイル書込位置, write_size 書込サイズ</returns>
		private Tuple<int, long, int, int> FindNextMissingRange(int lookup_start)
		{//リクエスト再送位置
			lock (((ICollection)this.page_loaded).SyncRoot)
			{
				// Finds the first unloaded page y at or after lookup_start and the first loaded
				// page x after it, or the map's end, then passes y and x to GetPageRange. Example:
				// the map [true, false, false, true] searched from 0 gives GetPageRange(1, 3).
				for (int y = lookup_start; y < this.page_loaded.Count; y++)
				{
					if (!this.page_loaded[y])
					{
						for (int x = y + 1; x <= this.page_loaded.Count; x++)
						{
							if (x >= this.page_loaded.Count || this.page_loaded[x])
							{
								return this.GetPageRange(y, x);
							}
						}
					}
				}
			}

			return null;
		}

		private bool IsStopped()
		{
			return this.stopped;
		}

		private void SetStopped(bool value)
		{
			this.stopped = value;
		}

		private void FlushFileStore()
		{
			lock (this.file_store)
			{
				this.file_store.FlushStream();
			}
		}

		public long DownloadSizeGetter()
		{
			if (!this.IsAvailable)
			{
				return 0;
			}

			lock (((ICollection)this.page_loaded).SyncRoot)
			{
				// Both size getters count pages, not bytes.
				return this.page_loaded.Count(g => g);
			}
		}

		public long TotalSizeGetter()
		{
			if (!this.IsAvailable)
			{
				// Before the book is ready this returns the fixed value 999999, while
				// DownloadSizeGetter returns 0.
				return 999999;
			}

			lock (((ICollection)this.page_loaded).SyncRoot)
			{
				return this.page_loaded.Count;
			}
		}

		/// <summary>
		/// 参照を開放されたか
		/// </summary>
		public void OnDeReference()
		{
			// Whichever of OnDeReference and DisposeResources runs second closes the store.
			if (this.disposed)
			{
				this.CloseFileStore();
			}

			this.dereferenced = true;
		}

		/// <summary>
		/// ストリーミングダウンロード情報オブジェクトを破棄か
		/// </summary>
		private void CloseFileStore()
		{
			//二重解放防止
			if (this.file_store_closed)
			{
				return;
			}

			lock (this.file_store)
			{
				// using disposes the store after the flush, even if the flush throws.
				using (this.file_store)
				{
					this.file_store.FlushStream();
				}
			}

			this.file_store_closed = true;
		}


		#region IObservable&lt;Tuple&lt;int,long,int,int&gt;&gt; Members

		public bool IsPageDownloadCompleted(int page)
		{
			lock (((ICollection)this.page_loaded).SyncRoot)
			{
				// ValidatePage takes the same lock again; Monitor locks are reentrant, so this
				// does not block.
				return this.ValidatePage(page);
			}
		}

		public IDisposable Subscribe(IObserver<Tuple<int, long, int, int>> observer)
		{
			return this.t_subject.Subscribe(observer);
		}

		public void ClearSubscribe()
		{
			// Disposing the subject ends all current subscriptions; observers must subscribe again
			// to get later notifications.
			this.t_subject.Dispose();
			this.t_subject = null;
			this.t_subject = new Subject<Tuple<int, long, int, int>>();
		}

		#endregion

		public void OnChangeDownloadStartPage(int page)
		{
			if (this.IsStopped())
			{
				return;
			}

			var range = this.FindNextMissingRange(page);
			if (range == null)
			{
				return;
			}
			// Nothing is sent when no gap remains at or after page; unlike UpdateBodyStream, this
			// does not restart the search from page 0.
			this.t_subject.OnNext(range);
		}

		private void NotifyCompleted()
		{
			if (this.IsStopped())
			{
				return;
			}
			this.SetStopped(true);
			this.t_subject.OnCompleted();
		}

		public void OnError(Exception error)
		{
			if (this.IsStopped())
			{
				return;
			}
			this.SetStopped(true);
			this.t_subject.OnError(error);
		}

		public void OnSuspend()
		{
			if (this.IsStopped())
			{
				return;
			}
			// Suspending only sets the stop flag; observers are not told.
			this.SetStopped(true);
		}


		protected override void DisposeResources(bool disposing)
		{
			//二重解放防止
			if (this.disposed)
			{
				return;
			}

			try
			{
				if (this.dereferenced)
				{
					this.CloseFileStore();
				}

				this.disposed = true;
			}
			finally
			{
				// The base cleanup and removal from StreamingBooks.Books still happen if closing
				// the store throws.
				base.DisposeResources(disposing);

				lock (((ICollection)StreamingBooks.Books).SyncRoot)
				{
					StreamingBooks.Books.Remove(this);
				}
			}
		}
	}
}
