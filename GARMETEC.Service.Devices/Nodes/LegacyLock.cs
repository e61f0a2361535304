/*
 * Hands out a disposable scope that serialises calls into plug-ins not marked thread safe. All
 * such plug-ins share one static monitor, which is taken on creation and released on Dispose.
 * Plug-ins reporting ThreadSafe get a shared scope that does nothing.
 */
using System;
using GARMETEC.Service.Core.Interfaces;

namespace GARMETEC.Service.Devices.Nodes
{
	internal static class LegacyLock
	{
		private static NoOpLock _noOpLock = new NoOpLock();

		private sealed class NoOpLock : IDisposable
		{
			#region IDisposable Members

			public void Dispose()
			{
			}

			#endregion
		}

		private sealed class LegacyDriverLock : IDisposable
		{
			static object _syncRoot = new object();

			public LegacyDriverLock()
			{
				System.Threading.Monitor.Enter(_syncRoot);
			}

			#region IDisposable Members

			public void Dispose()
			{
				// Must run on the thread that created the scope, because Monitor.Exit requires the
				// owning thread.
				System.Threading.Monitor.Exit(_syncRoot);
			}

			#endregion
		}

		public static IDisposable Lock(object plugIn)
		{
			IThreadSafe threadSafe = plugIn as IThreadSafe;
			// An object that does not implement IThreadSafe counts as legacy too.
			bool legacy = threadSafe == null || !threadSafe.ThreadSafe;

			if (legacy)
				return new LegacyDriverLock();
			else
				return _noOpLock;
		}
	}
}
