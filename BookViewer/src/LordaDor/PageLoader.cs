/*
 * Decodes book pages on one background thread that takes requests from a priority queue. UI-thread
 * calls (QueuePages, PurgeLoadedPages, Dispose) add, trim and cancel requests, and keep a window
 * of decoded pages around the current position. The worker loop in Main decodes pages of non-tiled
 * books in parallel batches. It hands pages of tiled books straight to the book, requeues pages
 * that report Busy, and runs each request's callback once the page is finished. The queue is
 * guarded by its SyncRoot and the decoded-page table by a lock on itself. Control requests let
 * callers wait until pending loads are cleared or the thread has ended.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using BookFramework;
using BookFramework.IO;
using BookViewer;

using LoadState = BookViewer.PageLoadOperation.LoadState;

namespace LordaDor
{
	/// <summary>
	/// Main passes this type to ExceptionAlert.Invoke when a batch of pages fails to decode.
	/// </summary>
	public class BookDecodeException : InvalidOperationException
	{
		public BookDecodeException() : base("書籍のデコードに失敗しました。")
		{
		}
	}

	public class PageLoader : IDisposable
	{
		/// <summary>
		/// Pages kept around the view. With startPage 10 and contributions 2, pages 6 to 16 are
		/// kept and all others are dropped.
		/// </summary>
		private const int MaxPreLoadPages = 4;
		private Thread loadingThread;
		private IBook currentBook;
		/// <summary>
		/// Set from the UI thread and read by the worker. While it is true, pages that report Busy
		/// are dropped instead of being requeued.
		/// </summary>
		private volatile bool BreakRequested;
		/// <summary>
		/// The value is true when the page was decoded for a request that had a callback.
		/// PurgeLoadedPages(false) purges only the entries that are false, which are prefetched
		/// pages.
		/// </summary>
		private readonly Dictionary<IPage, bool> decodedPageList = new Dictionary<IPage, bool>();
		/// <summary>
		/// A request with a callback goes to the front, so pages a caller waits for overtake
		/// prefetches. This includes Busy pages that are requeued.
		/// </summary>
		private class PageTaskQueue : WaitableList<PageLoadOperation>
		{
			public override void Add(PageLoadOperation item)
			{
				if (item.AsyncCallback != null)
				{
					Enqueue_priority(item);
				}
				else
					base.Add(item);
			}
			private void Enqueue_priority(PageLoadOperation item)
			{
				PushFront(item);
			}
		}

		private readonly PageTaskQueue queue = new PageTaskQueue();
		/// <summary>
		/// Lists each book with pending load requests and how many it has, one per line.
		/// </summary>
		public override string ToString()
		{
			lock (queue.SyncRoot)
			{
				var grp = queue.Items.Where(x => x.State == LoadState.LoadRequest).ToLookup(x => x.Book);
				return string.Join(Environment.NewLine, grp.Select(g => $"{g.Key.Name}, {grp[g.Key].Count()}"));
			}
		}
		/// <summary>
		/// Drops pending loads and queues a terminate request. It then pumps UI messages every 10
		/// ms until the worker has returned. BreakRequested is left true.
		/// </summary>
		private void StopLoading()
		{
			if (loadingThread != null)
			{
				BreakRequested = true;
				lock (queue.SyncRoot)
				{
					queue.RemoveAll(q => q.State == LoadState.LoadRequest);
					var terminate = new PageLoadOperation(LoadState.TerminateRequest, null);
					queue.Add(terminate);
				}
				while (!loadingThread.Join(10))
					System.Windows.Forms.Application.DoEvents();
				loadingThread = null;
			}
		}
		/// <summary>
		/// Calls to these are removed, arguments included, unless QUEUE_LOG is defined.
		/// </summary>
		[Conditional("QUEUE_LOG")] private static void Log<T>(T message) { Console.WriteLine(message); }
		[Conditional("QUEUE_LOG")] private static void Log() { Console.WriteLine(); }
		[Conditional("QUEUE_LOG")] private static void LogWrite<T>(T message) { Console.Write(message); }
		/// <summary>
		/// Requests that fall outside the window [startPage-4, startPage+contributions+4] are
		/// removed from the queue first, so stale prefetches are not decoded.
		/// </summary>
		internal void QueuePages(Queue<BookContainer.PageLoadRequest> loadQueue, int startPage, int contributions, int maxPage, IBook book, int pageFlag = 0)
		{
			lock (queue.SyncRoot)
			{
				foreach (var item in queue.Items.Where(q => q.State == LoadState.LoadRequest).ToArray())
				{
					if (((item.Page.Page > startPage + contributions + MaxPreLoadPages) || (item.Page.Page < startPage - MaxPreLoadPages)))
						queue.Remove(item);
				}
			}


			// Decoded pages outside the same window have their images purged and are forgotten.
			lock (decodedPageList)
			{
				var q = decodedPageList.ToArray();
				foreach (var item in q)
				{
					var page = item.Key;
					if (((page.Page > startPage + contributions + PageLoader.MaxPreLoadPages) || (page.Page < startPage - PageLoader.MaxPreLoadPages)))
					{
						page.Purge();
						decodedPageList.Remove(item.Key);
					}
				}
			}
			// Tiled books get no prefetch around the position. Only the requested pages, and the
			// padding page when pageFlag is 4, are loaded.
			var isTiled = IsTiledBook(book);
			if (isTiled && pageFlag == 4)
			{
				LoadPage(book, ((IXmdfBook)book).XmdfGetPaddingPage(), null, null, pageFlag);
			}

			// The pages the caller asked for, each with its own callback, data and flag.
			while (loadQueue.Count > 0)
			{
				var item = loadQueue.Dequeue();
				LoadPage(book, book.GetPage(item.GetPageNumber()), item.GetLoadCallback(), item.GetPageData(), item.GetPageFlag());
			}
			// Prefetch runs forward first, then backward. With startPage 10, contributions 2 and
			// maxPage 100 it queues 13 to 16, then 6 to 9. The forward bound stops at maxPage-1.
			if (!isTiled)
			{
				for (int i = startPage + contributions + 1; i <= Math.Min(maxPage - 1, startPage + contributions + PageLoader.MaxPreLoadPages); i++)
				{
					LoadPage(book, book.GetPage(i), null, null, pageFlag);
				}
				for (int i = Math.Max(0, startPage - PageLoader.MaxPreLoadPages); i < startPage; i++)
				{
					LoadPage(book, book.GetPage(i), null, null, pageFlag);
				}
			}
			lock (queue.SyncRoot)
			{
				queue.ToList().ForEach(item => Log(item));
			}
			AddPageCommitHook(Math.Max(0, startPage));
		}

		/// <summary>
		/// Pending loads are cancelled first, so nothing decoded afterwards slips past the purge.
		/// </summary>
		internal void PurgeLoadedPages(bool purgeAll)
		{
			ClearLoadQueue();

			lock (decodedPageList)
			{
				var q = decodedPageList.ToArray();
				foreach (var item in q)
				{
					if (purgeAll || !item.Value)
					{
						item.Key.Purge();
						decodedPageList.Remove(item.Key);
					}
				}
			}
		}
		/// <summary>
		/// Removes pending loads and waits until the worker has taken the exit marker. Items queued
		/// before the marker are therefore finished when this returns.
		/// </summary>
		private void ClearLoadQueue()
		{
			using (var evt = new ManualResetEvent(false))
			{
				BreakRequested = true;
				lock (queue.SyncRoot)
				{
					queue.RemoveAll(q => q.State == LoadState.LoadRequest);
					var pushed = new PageLoadOperation(LoadState.ExitRequest, evt);
					queue.Add(pushed);
				}
				// Keeps the message loop running while waiting.
				while (!evt.WaitOne(10))
					System.Windows.Forms.Application.DoEvents();
				// The queue is clear, so busy pages are put back again from here on.
				BreakRequested = false;
			}
		}

		/// <summary>
		/// The worker thread starts here, so a subclass is already loading before its own
		/// constructor body runs.
		/// </summary>
		protected PageLoader(IBook book)
		{
			currentBook = book;
			PageLoaderRun();
		}
		protected virtual void AddPageCommitHook(int center)
		{
		}

		/// <summary>
		/// When this returns false, the page is handed to the book with a null image.
		/// </summary>
		protected virtual bool CanExportImage(int index)
		{
			return true;
		}

		private void PageLoaderRun()
		{
			// As a background thread it does not keep the process alive on exit.
			loadingThread = new Thread(new ThreadStart(Main))
			{
				Name = $"JallelixPageLoader ({currentBook.ID})",
				IsBackground = true
			};

			loadingThread.Start();
		}
		/// <summary>
		/// For a non-tiled page that is already decoded with an image, only its callback is queued,
		/// as a DelegateRequest. No new load is made.
		/// </summary>
		private void LoadPage(IBook book, IPage page, Func<IPage, object, IAsyncResult> onLoadCompleted, object state, int pageFlag = 0)
		{
			if (page == null)
				return;
			if (!IsTiledBook(book))
			{
				lock (decodedPageList)
				{
					if (decodedPageList.ContainsKey(page) && (page != null && page.Image != null))
					{
						if (onLoadCompleted != null)
							queue.Add(new PageLoadOperation(LoadState.DelegateRequest, this, book, page, onLoadCompleted, state, pageFlag));
						return;
					}
				}
			}
			else
			{
				if (book is XmdfBook xmdfBook)
				{
					xmdfBook.UpdatePagePresentNumber(page, pageFlag);
				}
			}
			lock (queue.SyncRoot)
			{
				// Each page has at most one pending load request. The newest callback and page flag
				// replace the older one.
				foreach (var item in queue.Items.Where(q => q.State == LoadState.LoadRequest).ToArray())
				{
					if (item.Page.Equals(page))
						queue.Remove(item);
				}
				var request = new PageLoadOperation(LoadState.LoadRequest, this, book, page, onLoadCompleted, state, pageFlag);
				queue.Add(request);
			}
		}

		/// <summary>
		/// Books with extension "lvf" or "zbf" count as tiled. A null book does not.
		/// </summary>
		private static bool IsTiledBook(IBook book)
		{
			if (book == null)
				return false;
			return book.FormatExtention == "lvf" || book.FormatExtention == "zbf";
		}
		private void Main()
		{
			var syncRoot = new object();
			bool first = true;
			// One core is left free: 8 processors give 7 workers, and 1 processor still gives 1.
			int maxParallelism = Math.Max(1, Environment.ProcessorCount - 1);
			var asyncList = new List<IAsyncResult>();
			var exportErrors = new List<Exception>();
			// Asks the book to finish the page and sets the page state. Any exception becomes
			// Error. Loaded, Error and TimeOut run the callback. Busy requeues the request.
			IAsyncResult PageLoadBackground(PageLoadOperation context, object image)
			{
				IAsyncResult ar;
				try
				{
					// Serializes calls into the book across the Parallel.ForEach workers.
					lock (syncRoot)
					{
						context.Page.State = context.Book.PageLoadBackground(context.Page, image, context.PageFlag);
					}
				}
				catch (Exception e)
				{
					Logger.WriteLine("PageLoader.Main() got an exception at PageLoadBackground: " + e);
					context.Page.State = PageState.Error;
				}
				ar = default(IAsyncResult);
				switch (context.Page.State)
				{
					case PageState.Loaded:
					case PageState.Error:
					case PageState.TimeOut:
						if (context.AsyncCallback != null)
							ar = context.AsyncCallback(context.Page, context.AsyncState);
						break;
					// Busy pages are retried every 10 ms for up to 10 minutes from the first Busy,
					// then they get TimeOut. While a break is requested they are dropped without a
					// callback.
					case PageState.Busy:
						if (!BreakRequested)
						{
							if (context.Timer == null)
							{
								context.Timer = new Stopwatch();
								context.Timer.Start();
							}
							if (context.Timer.Elapsed.TotalMinutes < 10)
							{
								System.Threading.Thread.Sleep(10);
								queue.Add(context);
							}
							else
							{
								context.Page.State = PageState.TimeOut;
								if (context.AsyncCallback != null)
									ar = context.AsyncCallback(context.Page, context.AsyncState);
							}
						}
						break;
				}
				// Only Loaded pages enter decodedPageList. Error and TimeOut pages are loaded
				// again next time.
				if (context.Page.State == PageState.Loaded)
				{
					lock (decodedPageList)
					{
						decodedPageList[context.Page] = (context.AsyncCallback != null);
					}
				}
				return ar;
			}
			// Exports the image for one page. On failure it records the exception, marks the page
			// Error and runs its callback. Otherwise it passes the image on to PageLoadBackground.
			void SetImage(PageLoadOperation context)
			{
				object image = null;
				var page = context.Page.Page;
				IAsyncResult ar = null;
				var exported = true;
				try
				{
					if (context.Loader.CanExportImage(page))
					{
						image = context.Book.ExportImage(page, 0);
					}
				}
				catch (Exception e)
				{
					// The page fails with its callback and the rest of the batch goes on. The
					// failures are reported once the batch is done.
					lock (exportErrors)
						exportErrors.Add(e);
					exported = false;
					context.Page.State = PageState.Error;
					ar = context.AsyncCallback?.Invoke(context.Page, context.AsyncState);
				}
				if (exported)
					ar = PageLoadBackground(context, image);
				if (ar != null)
				{
					lock (((ICollection)asyncList).SyncRoot)
					{
						asyncList.Add(ar);
					}
				}
			}

			while (true)
			{
				// Polls without waiting and removes finished callback results, so the list holds
				// only pending ones.
				if (asyncList.Count > 0)
				{
					var list = asyncList.Select(a => a.AsyncWaitHandle).ToList();
					int index = 0;
					while ((index = WaitHandle.WaitAny(list.ToArray(), 0)) != WaitHandle.WaitTimeout)
					{
						list.RemoveAt(index);
						asyncList.RemoveAt(index);
						if (list.Count <= 0)
							break;
					}
				}
				// An empty queue sleeps 1 ms before polling again.
				var request = queue.TakeFirst();
				if (request == null)
				{
					System.Threading.Thread.Sleep(1);
				}
				else
					switch (request.State)
					{
						// Signals the caller of ClearLoadQueue and allows the next error alert.
						case LoadState.ExitRequest:
							request.WaitHandle.Set();
							first = true;
							continue;
						// Waits for every pending callback result before the thread ends.
						case LoadState.TerminateRequest:
							if (asyncList.Count > 0)
								WaitHandle.WaitAll(asyncList.Select(a => a.AsyncWaitHandle).ToArray());    // 現在ポストされているIOを完了するまで待つ
							return;
						case LoadState.DelegateRequest:
							asyncList.AddRange(PostCompleted(request));      // コールバックのみ（先読みはしない）
							first = true;
							continue;

						default:
							try
							{
								var book = request.Book;
								if (IsTiledBook(book))
								{
									var ar = PageLoadBackground(request, null);
									if (ar != null)
										asyncList.Add(ar);
								}
								else
								{
									// Takes following load requests from the queue front into one
									// batch, up to maxParallelism in all, and stops at the first
									// request that is not a load. Tiled-book requests are left in
									// the queue.
									var tasks = new List<PageLoadOperation>() { request };
									lock (queue.SyncRoot)
									{
										foreach (var item in queue.Items.ToArray())
										{
											if (tasks.Count >= maxParallelism || item.State != LoadState.LoadRequest)
												break;
											if (!IsTiledBook(item.Book))
											{
												tasks.Add(item);
												queue.Remove(item);
											}
										}
									}
									// Pages that IsPageTracked reports against decodedPageList are
									// not exported again. Only their callbacks run.
									foreach (var item in tasks.ToArray())
									{
										if (item.IsPageTracked(decodedPageList))
										{
											tasks.Remove(item);
											if (item.AsyncCallback != null)
											{
												var ar = item.AsyncCallback(item.Page, item.AsyncState);
												if (ar != null)
													asyncList.Add(ar);
											}
										}
									}
									if (tasks.Any())
									{
										Parallel.ForEach(tasks, new ParallelOptions { MaxDegreeOfParallelism = maxParallelism }, t => SetImage(t));
										if (exportErrors.Count > 0)
										{
											var errors = new AggregateException(exportErrors);
											exportErrors.Clear();
											throw errors;
										}
									}
								}
							}
							catch (Exception e)
							{
								// 例外回数を制限
								List<Exception> exceptionList = new List<Exception>();
								var aggregateException = e as AggregateException;
								if (aggregateException != null)
								{
									if (aggregateException.InnerExceptions.Count == 0)
										exceptionList.Add(aggregateException.InnerException);
									else
										exceptionList.AddRange(aggregateException.InnerExceptions);
								}
								else
									exceptionList.Add(e);
								Logger.WriteLine("PageLoader.Main() got exception(s) at ExportImage: " + String.Join(", ", exceptionList.Select(x => x.ToString())));
								// Only the first failure after a reset shows an alert. Later ones
								// are only logged.
								if (first)
								{
									first = false;
									BookFramework.IO.ExceptionAlert.Invoke(typeof(BookDecodeException), e, request.Book.ID);
								}
							}
							break;
					}
			}
		}
		/// <summary>
		/// Runs the callbacks of this request and of every other queued DelegateRequest at once. A
		/// page that was purged or lost its image in the meantime gets no callback.
		/// </summary>
		private IAsyncResult[] PostCompleted(PageLoadOperation context)
		{
			var tasks = new List<PageLoadOperation>() { context };
			lock (queue.SyncRoot)
			{
				foreach (var item in queue.Items.ToArray())
				{
					if (item.State == LoadState.DelegateRequest)
					{
						tasks.Add(item);
						queue.Remove(item);
					}
				}
			}
			var result = new List<IAsyncResult>();
			foreach (var p in tasks)
			{
				lock (decodedPageList)
				{
					if (decodedPageList.ContainsKey(p.Page) && (p.Page != null && p.Page.Image != null) && p.AsyncCallback != null)
					{
						var ar = p.AsyncCallback(p.Page, p.AsyncState);
						if (ar != null)
							result.Add(ar);
					}
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// Pending work is cleared before the thread is stopped.
		/// </summary>
		public virtual void Dispose()
		{
			ClearLoadQueue();
			this.StopLoading();
		}
	}
}
