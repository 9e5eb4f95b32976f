/*
 * Watches a single file and turns raw file system notifications into a debounced FileChanged
 * event. The constructor makes sure the file's directory exists, under a process-wide lock and a
 * mutex from IFileMutexCreator, and then creates a watcher filtered to the file's name. Created,
 * changed, deleted and renamed notifications mark a change as pending and trigger a 500 ms delayed
 * task. Its callback raises FileChanged only if a change is still pending and no suppression is
 * active. SuspendEvent hands out counted suppressor handles, and events resume once every handle
 * is disposed. A watcher error rebuilds the watcher.
 */
using System;
using System.IO;
using System.IO.Abstractions;

using DaltaRen.Client.Threading;
using DaltaRen.Client.Threading.FileSystem;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.Utilities.Event;

namespace DaltaRen.Client.IO.FileWatching
{
	internal class FileChangeWatcher : IFileChangeWatcher
	{
		public event EventHandler FileChanged;
		public string FullFileName => fullFileName;

		public FileChangeWatcher(string fileName, IFileSystem fileSystem, IDelayedTaskFactory delayedTaskFactory,
									IFileSystemWatcherFactory fileSystemWatcherFactory, ILoggerFactory loggerFactory,
									IFileMutexCreator fileMutexCreator)
		{
			path = fileSystem.Path;
			directory = fileSystem.Directory;
			this.fileSystemWatcherFactory = fileSystemWatcherFactory;
			this.fileMutexCreator = fileMutexCreator;
			fullFileName = fileName;
			// Bursts are absorbed because RaiseFileChangedEvent clears
			// fileSystemChangedSinceNotification after raising, so any later callback with no new
			// change returns early.
			fileSystemChangedDelayTask = delayedTaskFactory.CreateDelayedTask(RaiseFileChangedEvent, ChangeEventDelayInMilliseconds);
			logger = loggerFactory.GetLogger(typeof(FileChangeWatcher));

			// CreateWatcher logs and swallows its own failures, so construction succeeds even when
			// the file can't be watched; such an instance never raises FileChanged.
			CreateWatcher();
		}

		public void Dispose()
		{
			Dispose(isDisposing: true);
		}

		public IFileChangeEventSuppressor SuspendEvent()
		{
			// Cancels any queued raise and, under the lock, clears the pending flag, so a change
			// seen before suppression is dropped rather than delivered after suppression ends.
			fileSystemChangedDelayTask.CancelPendingTask();
			lock (eventSuppressionLockObject)
			{
				fileSystemChangedSinceNotification = false;
				var result = new FileChangeEventSuppressor();
				result.Disposed += EventSuppressorDisposedEventHandler;
				// Each handle adds one to the count. For example, two nested SuspendEvent calls
				// need two Dispose calls before events flow again.
				eventSuppressionRefCount++;
				areEventSuppressed = true;
				return result;
			}
		}

		private void Dispose(bool isDisposing)
		{
			if (isDisposed)
				return;

			// Turns suppression on before teardown; the returned handle is not kept, so
			// suppression stays on afterwards.
			SuspendEvent();

			if (isDisposing)
			{
				fileSystemChangedDelayTask.Dispose();
				DestroyWatcher();
			}

			isDisposed = true;
			GC.SuppressFinalize(this);
		}

		private void EventSuppressorDisposedEventHandler(object sender, EventArgs e)
		{
			lock (eventSuppressionLockObject)
			{
				// Unsubscribing drops the handle's reference to this watcher. Suppression ends
				// only when the count gets back to zero.
				eventSuppressionRefCount--;
				((FileChangeEventSuppressor)sender).Disposed -= EventSuppressorDisposedEventHandler;
				areEventSuppressed = eventSuppressionRefCount != 0;
			}
		}

		private void CreateWatcher()
		{
			// Watches the containing directory with a filter equal to the file name, so only
			// notifications for that one entry arrive.
			var directoryName = path.GetDirectoryName(FullFileName);
			var fileName = path.GetFileName(FullFileName);
			try
			{
				EnsureDirectoryToWatchIsInPlace(directoryName);
				fileSystemWatcher = fileSystemWatcherFactory.New();
				fileSystemWatcher.IncludeSubdirectories = false;
				fileSystemWatcher.Path = directoryName;
				fileSystemWatcher.Filter = fileName;
				// Handlers are attached before EnableRaisingEvents is set, so no notification
				// fires before they are in place.
				StartListeningTo();
				fileSystemWatcher.EnableRaisingEvents = true;
			}
			catch (Exception ex)
			{
				// Failures are logged as warnings and swallowed; fileSystemWatcher may be left
				// null or only partly configured.
				logger.WarnFormat(WatchingFileFailedLogMessage, FullFileName, ex.Message);
			}
		}

		private void RaiseFileChangedEvent()
		{
			lock (eventSuppressionLockObject)
			{
				// Skips the raise while suppressed or when nothing changed since the last raise;
				// for example, two callbacks for one change raise only once.
				if (areEventSuppressed || !fileSystemChangedSinceNotification)
					return;

				// Raised while holding the lock, so a SuspendEvent call from another thread waits
				// until the handlers return.
				FileChanged.RaiseEvent(this, EventArgs.Empty);
				fileSystemChangedSinceNotification = false;
			}
		}

		private void FileSystemWatcherChangedEventHandler(object sender, FileSystemEventArgs e)
		{
			TriggerFileChangedNotification();
		}

		private void FileSystemWatcherCreatedEventHandler(object sender, FileSystemEventArgs e)
		{
			TriggerFileChangedNotification();
		}

		private void FileSystemWatcherDeletedEventHandler(object sender, FileSystemEventArgs e)
		{
			TriggerFileChangedNotification();
		}

		private void FileSystemWatcherRenamedEventHandler(object sender, RenamedEventArgs e)
		{
			TriggerFileChangedNotification();
		}

		/// <summary>
		/// All four watcher notifications funnel through here. The flag is set under the lock, but
		/// the delayed start is triggered outside it.
		/// </summary>
		private void TriggerFileChangedNotification()
		{
			lock (eventSuppressionLockObject)
			{
				if (areEventSuppressed)
					return;

				fileSystemChangedSinceNotification = true;
			}

			fileSystemChangedDelayTask.TriggerDelayedStart();
		}

		private void StartListeningTo()
		{
			fileSystemWatcher.Changed += FileSystemWatcherChangedEventHandler;
			fileSystemWatcher.Created += FileSystemWatcherCreatedEventHandler;
			fileSystemWatcher.Deleted += FileSystemWatcherDeletedEventHandler;
			fileSystemWatcher.Renamed += FileSystemWatcherRenamedEventHandler;
			fileSystemWatcher.Error += FileSystemWatcherErrorEventHandler;
		}

		private void StopListeningTo()
		{
			fileSystemWatcher.Created -= FileSystemWatcherCreatedEventHandler;
			fileSystemWatcher.Changed -= FileSystemWatcherChangedEventHandler;
			fileSystemWatcher.Renamed -= FileSystemWatcherRenamedEventHandler;
			fileSystemWatcher.Deleted -= FileSystemWatcherDeletedEventHandler;
			fileSystemWatcher.Error -= FileSystemWatcherErrorEventHandler;
		}

		/// <summary>
		/// Rebuilds the watcher from scratch; notifications that occur between the error and the
		/// new watcher are not reported.
		/// </summary>
		private void FileSystemWatcherErrorEventHandler(object sender, ErrorEventArgs e)
		{
			DestroyWatcher();
			CreateWatcher();
		}

		private void DestroyWatcher()
		{
			// Null when CreateWatcher failed before the factory call.
			if (fileSystemWatcher == null)
				return;

			StopListeningTo();
			fileSystemWatcher.Dispose();
		}

		private void EnsureDirectoryToWatchIsInPlace(string directoryName)
		{
			// The static lock serialises every watcher in this process. The mutex is held around
			// both the existence check and the creation, and is released when the using block
			// ends.
			lock (EnsureDirectoryToWatchIsInPlaceLockObject)
			{
				using (AcquireFileAccessMutex(directoryName))
				{
					if (directory.Exists(directoryName))
						return;

					logger.DebugFormat(TheDirectoryIsNotPresentLogMessage, directoryName);
					directory.CreateDirectory(directoryName);
					logger.DebugFormat(TheDirectoryHasBeenCreatedLogMessage, directoryName);
				}
			}
		}

		private IFileMutexHandle AcquireFileAccessMutex(string directoryName)
		{
			logger.TraceFormat(TryingToAcquireFileAccessMutexLogMessage, directoryName);
			return fileMutexCreator.AcquireAccess(directoryName, FileAccessMutexWaitInterval);
		}

		private static readonly object EnsureDirectoryToWatchIsInPlaceLockObject = new object();
		/// <summary>
		/// The debounce delay passed to the delayed task factory.
		/// </summary>
		private const short ChangeEventDelayInMilliseconds = 500;
		private const int FileAccessMutexWaitInterval = 5;
		private const string WatchingFileFailedLogMessage = "Watching file {0} failed: {1}";
		private const string TheDirectoryIsNotPresentLogMessage = "The directory {0} is not present.";
		private const string TheDirectoryHasBeenCreatedLogMessage = "The directory {0} has been created.";
		private const string TryingToAcquireFileAccessMutexLogMessage = "Trying to acquire file access mutex for {0}.";
		private readonly string fullFileName;
		private readonly IPath path;
		private readonly IDirectory directory;
		private readonly IFileSystemWatcherFactory fileSystemWatcherFactory;
		private readonly IFileMutexCreator fileMutexCreator;
		private readonly ILogger logger;
		private readonly IDelayedTask fileSystemChangedDelayTask;
		private bool fileSystemChangedSinceNotification;
		private bool areEventSuppressed;
		private int eventSuppressionRefCount;
		private IFileSystemWatcher fileSystemWatcher;
		private bool isDisposed;
		private readonly object eventSuppressionLockObject = new object();
	}
}
