using BookFramework;
using LordaDor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;

namespace BookViewer
{
    /// <summary>
    /// A page-load request. It is either a page request carrying a loader, book, page and callback,
    /// or a marker that holds only a ManualResetEvent.
    /// </summary>
    internal class PageLoadOperation
    {
        internal enum LoadState
        {
            Idle,
            Queued,
            Running,
            Finished,
            LoadRequest,
            DelegateRequest,
            ExitRequest,
            TerminateRequest
        }

        #region private fields
        private PageLoadOperation.LoadState state;
        private System.Func<BookFramework.IPage, object, System.IAsyncResult> asyncCallback;
        private object asyncState;
        private BookFramework.IBook book;
        private BookFramework.IPage page;
        private Stopwatch timer;
        private int pageIndex;
        private LordaDor.PageLoader loader;
        private ManualResetEvent waitHandle;
        #endregion

        #region properties
        internal PageLoadOperation.LoadState State
        {
            get
            {
                return this.state;
            }
            set
            {
                this.state = value;
            }
        }

        internal Func<IPage, object, IAsyncResult> AsyncCallback
        {
            get
            {
                return this.asyncCallback;
            }
            private set
            {
                this.asyncCallback = value;
            }
        }

        internal object AsyncState
        {
            get
            {
                return this.asyncState;
            }
            private set
            {
                this.asyncState = value;
            }
        }

        internal IBook Book
        {
            get
            {
                return this.book;
            }
            private set
            {
                this.book = value;
            }
        }

        internal IPage Page
        {
            get
            {
                return this.page;
            }
            private set
            {
                this.page = value;
            }
        }

        internal Stopwatch Timer
        {
            get
            {
                return this.timer;
            }
            set
            {
                this.timer = value;
            }
        }

        internal int PageIndex
        {
            get
            {
                return this.pageIndex;
            }
            private set
            {
                this.pageIndex = value;
            }
        }

        internal LordaDor.PageLoader Loader
        {
            get
            {
                return this.loader;
            }
            private set
            {
                this.loader = value;
            }
        }

        internal ManualResetEvent WaitHandle
        {
            get
            {
                return this.waitHandle;
            }
            private set
            {
                this.waitHandle = value;
            }
        }
        #endregion

        /// <summary>
        /// Builds a page request. The centre defaults to 0 and is kept as PageIndex.
        /// </summary>
        internal PageLoadOperation(PageLoadOperation.LoadState type, LordaDor.PageLoader loader, IBook book, IPage page, Func<IPage, object, IAsyncResult> action, object arg, int center = 0)
        {
            this.State = type;
            this.Loader = loader;
            this.Book = book;
            this.Page = page;
            this.AsyncCallback = action;
            this.AsyncState = arg;
            this.PageIndex = center;
        }

        /// <summary>
        /// Builds a marker. Idle is rejected. Page, book and loader stay null, so IsPageTracked
        /// always returns false for a marker.
        /// </summary>
        internal PageLoadOperation(PageLoadOperation.LoadState type, ManualResetEvent lockelement)
        {
            if (type == PageLoadOperation.LoadState.Idle)
            {
                throw new InvalidEnumArgumentException();
            }
            this.State = type;
            this.WaitHandle = lockelement;
        }

        /// <summary>
        /// True only when the page and its image are non-null and the page is a key in the
        /// dictionary. Anyone changing the dictionary must lock the dictionary itself, because that
        /// is the lock taken here.
        /// </summary>
        internal bool IsPageTracked(Dictionary<IPage, bool> lockedpage)
        {
            if (lockedpage != null && this.Page != null && this.Page.Image != null)
            {
                Dictionary<IPage, bool> obj = lockedpage;
                bool result;
                lock (obj)
                {
                    result = lockedpage.ContainsKey(this.Page);
                }
                return result;
            }
            // A null dictionary, page or image counts as not tracked.
            return false;
        }
    }
}
