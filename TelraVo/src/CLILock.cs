/*
 * Enters the monitor of the given object on construction and exits it on Dispose, so a using block
 * holds the lock for its scope.
 */
using System;
using System.Threading;

namespace TelraVo
{
	public class CLILock : IDisposable
	{
		private object m_pObject;

		public CLILock(object pObject)
		{
			this.m_pObject = pObject;
			Monitor.Enter(this.m_pObject);
		}

		private void ReleaseLock()
		{
			Monitor.Exit(this.m_pObject);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Only a true argument exits the monitor; Dispose(false) releases nothing.
			if (disposing)
			{
				this.ReleaseLock();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
