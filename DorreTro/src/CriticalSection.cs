/*
 * Exposes a private monitor lock through explicit Enter and Leave calls, which must be paired on
 * the same thread.
 */
using System.Threading;

namespace DorreTro
{
    internal class CriticalSection
    {
        private readonly object _sync = new object();

        public void Enter()
        {
            Monitor.Enter(this._sync);
        }
        public void Leave()
        {
            Monitor.Exit(this._sync);
        }
    }
}
