/*
 * A handle returned by FileChangeWatcher.SuspendEvent. Disposing it raises Disposed at most once,
 * under a lock on the instance, so the watcher can drop one suppression.
 */
using System;
using DaltaRen.Shared.Infrastructure.Utilities.Event;

namespace DaltaRen.Client.IO.FileWatching
{
	internal class FileChangeEventSuppressor : IFileChangeEventSuppressor
	{
		public event EventHandler Disposed;

		public void Dispose()
		{
			lock (this)
			{
				if (isDisposed)
					return;

				Disposed.RaiseEvent(this, EventArgs.Empty);
				isDisposed = true;
			}
		}

		private bool isDisposed;
	}
}
