/*
 * Scope-based cleanup helpers: AutoLock holds a CriticalSection from construction until its first
 * UnLock or Dispose, RefCountDisposable runs its subclass's Disposed hook once all handed-out
 * references have been disposed, and WicScaler sends its dispose paths to InternalDispose. Each
 * public Dispose() runs Dispose(true) and then suppresses finalization.
 */
using System;

namespace DorreTro
{
    internal class AutoLock : IDisposable
    {
        // Fields
        private CriticalSection m_critsec;
        private bool m_unlocked;

        // Methods
        public AutoLock(CriticalSection c)
        {
            this.m_critsec = c;
            this.m_unlocked = false;
            // The lock is taken in the constructor, so a using block over a new AutoLock holds the
            // section for the whole block.
            this.m_critsec.Enter();
        }
        private void Destroy()
        {
            this.UnLock();
        }
        public void UnLock()
        {
            // The flag makes leaving idempotent: an early UnLock followed by Dispose at the end of
            // a using block leaves the section only once.
            if (!this.m_unlocked)
            {
                this.m_critsec.Leave();
                this.m_unlocked = true;
            }
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.UnLock();
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public abstract class RefCountDisposable : IDisposable
    {
        // Fields
        private SharedCounter _counter;

        // Methods
        public RefCountDisposable()
        {
            this._counter = new SharedCounter();
            // The creator holds the first reference, so the count starts at 1.
            this._counter.Addref();
        }
        /// <summary>
        /// Returns this same instance after counting one more reference, so each caller must
        /// Dispose it once for the count to reach zero.
        /// </summary>
        public RefCountDisposable GetDisposable()
        {
            this._counter.Addref();
            return this;
        }
        private void InternalDispose()
        {
            // Example: the constructor gives 1 and two GetDisposable calls give 3. The third
            // Dispose reaches 0 and runs Disposed, and a fourth Dispose is skipped by this check.
            if (!this._counter.IsDisposed)
            {
                this._counter.Release();
                if (this._counter.IsFree)
                {
                    this.Disposed();
                    // The flag is set only after Disposed returns, so if Disposed throws, the
                    // object is not marked disposed.
                    this._counter.IsDisposed = true;
                }
            }
        }
        private void Destroy()
        {
            this.InternalDispose();
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.InternalDispose();
            }
            else
            {
                this.InternalDispose();
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected abstract void Disposed();

        // Properties
        public bool IsDisposed
        {
            get
            {
                return this._counter.IsDisposed;
            }
        }

        // Nested Types
        private class SharedCounter
        {
            // Fields
            private int _count;
            private bool _isDisposed;

            // Methods
            public SharedCounter()
            {
                this._count = 0;
            }
            public void Addref()
            {
                this._count++;
            }
            public void Release()
            {
                this._count--;
            }

            // Properties
            public bool IsFree
            {
                get
                {
                    return this._count <= 0;
                }
            }
            public bool IsDisposed
            {
                get
                {
                    return this._isDisposed;
                }
                set
                {
                    this._isDisposed = value;
                }
            }
        }
    }
    public partial class WicScaler : IDisposable
    {
        private unsafe CJallelixNativeWicScaler* m_pScaler;

        private void Destroy()
        {
            this.InternalDispose();
        }
        /// <summary>
        /// Both branches call InternalDispose, so Dispose(false) does the same work as
        /// Dispose(true).
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.InternalDispose();
            }
            else
            {
                this.InternalDispose();
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
