using System;

namespace GARMETEC.GenUtils
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// The dispose pattern: Dispose calls Dispose(true) once.
	/// </summary>
	public abstract class Disposable : IDisposable
	{
		bool _disposed;

		public void Dispose()
		{
			if (_disposed)
				return;
			_disposed = true;
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected abstract void Dispose(bool disposing);
	}
}
