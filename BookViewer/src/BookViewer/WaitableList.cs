/*
 * Keeps a list that consumers can block on. Add and PushFront insert under the list's SyncRoot and
 * then set a manual-reset event. TakeFirst waits on that event, then removes and returns the head,
 * resetting the event once the list is empty so later takers block until another insert. Items and
 * enumeration hand out the underlying list without locking, so callers that iterate must lock
 * SyncRoot themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BookViewer
{
    internal class WaitableList<T> : IEnumerable<T> where T : class
    {
        private readonly List<T> items;
        private readonly ManualResetEventSlim itemAvailable;
        
        internal IList<T> Items
        {
            get
            {
                return this.items;
            }
        }

        public virtual void Add(T item)
        {
            lock (SyncRoot)
            {
                this.items.Add(item);
                this.itemAvailable.Set();
            }
        }

        internal void PushFront(T item)
        {
            lock (SyncRoot)
            {
                this.items.Insert(0, item);
                this.itemAvailable.Set();
            }
        }

        internal T TakeFirst()
        {
            // The wait happens outside the lock so producers can still insert. If another taker
            // empties the list between the wait and the lock, this returns null and resets the
            // event.
            this.itemAvailable.Wait();
            lock (SyncRoot)
            {
                if (this.items.Count > 0)
                {
                    T item = this.items[0];
                    this.items.Remove(item);
                    if(this.items.Count <= 0)
                    {
                        this.itemAvailable.Reset();
                    }
                    return item;
                }
                this.itemAvailable.Reset();
                return default(T);
            }
        }

        /// <summary>
        /// Neither removal method resets the event, so a waiting TakeFirst can wake to an empty
        /// list and get null.
        /// </summary>
        internal void Remove(T item)
        {
            lock (SyncRoot)
            {
                if (this.items.Contains(item))
                {
                    this.items.Remove(item);
                }
            }
        }

        internal void RemoveAll(Predicate<T> match)
        {
            // A null predicate is ignored rather than passed to List.RemoveAll, which would throw.
            if (match == null)
            {
                return;
            }
            lock (SyncRoot)
            {
                this.items.RemoveAll(match);
            }
        }

        #region Property
        internal object SyncRoot
        {
            get
            {
                return ((System.Collections.ICollection)this.items).SyncRoot;
            }
        }
        #endregion

        #region IEnumerable
        public IEnumerator<T> GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region ctor
        public WaitableList()
        {
            this.items = new List<T>();
            this.itemAvailable = new ManualResetEventSlim(false);
        }
        #endregion
    }
}
