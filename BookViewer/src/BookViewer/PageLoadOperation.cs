/*
 * Describes one unit of work for a page-loading queue: either a page request that carries a
 * loader, book, page, callback with its state object and a page flag, or a control request that
 * carries only a state and a wait handle. The first constructor never sets a wait handle and the
 * second never sets any page data, so a reader has to use State to tell which fields apply. State
 * and Timer are the only properties with non-private setters, so a consumer can advance the state
 * and attach a stopwatch after construction. All other data is fixed once built. IsPageTracked
 * tests, under the dictionary's own lock, whether this request's page is already a key in a
 * tracking dictionary.
 */
using BookFramework;
using LordaDor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;

namespace BookViewer
{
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
        private LoadState state;
        private System.Func<BookFramework.IPage, object, System.IAsyncResult> asyncCallback;
        private object asyncState;
        private BookFramework.IBook book;
        private BookFramework.IPage page;
        private Stopwatch timer;
        private int pageFlag;
        private LordaDor.PageLoader loader;
        private ManualResetEvent waitHandle;
        #endregion

        #region properties
        internal LoadState State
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

        internal int PageFlag
        {
            get
            {
                return this.pageFlag;
            }
            private set
            {
                this.pageFlag = value;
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
        /// Builds a page request. The page flag defaults to 0 and is kept as PageFlag.
        /// </summary>
        internal PageLoadOperation(LoadState type, LordaDor.PageLoader loader, IBook book, IPage page, Func<IPage, object, IAsyncResult> callback, object asyncState, int pageFlag = 0)
        {
            this.State = type;
            this.Loader = loader;
            this.Book = book;
            this.Page = page;
            this.AsyncCallback = callback;
            this.AsyncState = asyncState;
            this.PageFlag = pageFlag;
        }

        /// <summary>
        /// Builds a control request with no page data, so Page is null and IsPageTracked always
        /// returns false for it.
        /// </summary>
        internal PageLoadOperation(LoadState type, ManualResetEvent waitHandle)
        {
            // Idle is the only value refused, so any other value is accepted here, including
            // Queued, Running and Finished.
            if (type == LoadState.Idle)
            {
                throw new InvalidEnumArgumentException();
            }
            this.State = type;
            this.WaitHandle = waitHandle;
        }

        /// <summary>
        /// Returns false without locking when the dictionary, the page or the page's image is null,
        /// so a page with no image counts as untracked even if it is a key. Otherwise it locks the
        /// dictionary object itself, which keeps out only writers that also lock that same object.
        /// </summary>
        internal bool IsPageTracked(Dictionary<IPage, bool> trackedPages)
        {
            if (trackedPages != null && this.Page != null && this.Page.Image != null)
            {
                lock (trackedPages)
                {
                    return trackedPages.ContainsKey(this.Page);
                }
            }
            return false;
        }
    }
}
