/*
 * A shared MEF part that builds FileChangeWatcher instances. It stores the injected file system,
 * delayed-task factory, watcher factory, logger factory and mutex creator once, and passes the
 * same objects to every watcher. Each WatchFile call returns a new watcher that starts watching at
 * once; disposing that watcher stops the watching.
 */
using System.ComponentModel.Composition;
using System.IO.Abstractions;
using DaltaRen.Client.Threading;
using DaltaRen.Client.Threading.FileSystem;
using DaltaRen.Contract.Logging;

namespace DaltaRen.Client.IO.FileWatching
{
	[Export(typeof(IFileChangeWatcherFactory))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	internal class FileChangeWatcherFactory : IFileChangeWatcherFactory
	{
		[ImportingConstructor]
		public FileChangeWatcherFactory(IFileSystem fileSystem, IDelayedTaskFactory delayedTaskFactory, IFileSystemWatcherFactory fileSystemWatcherFactory, ILoggerFactory loggerFactory, IFileMutexCreator fileMutexCreator)
		{
			this.fileSystem = fileSystem;
			this.delayedTaskFactory = delayedTaskFactory;
			this.fileSystemWatcherFactory = fileSystemWatcherFactory;
			this.loggerFactory = loggerFactory;
			this.fileMutexCreator = fileMutexCreator;
		}

		/// <summary>
		/// Nothing is reused: two calls for the same file give two independent watchers, each with
		/// its own file system watcher and delayed task.
		/// </summary>
		public IFileChangeWatcher WatchFile(string fileName)
		{
			return new FileChangeWatcher(fileName, fileSystem, delayedTaskFactory, fileSystemWatcherFactory, loggerFactory, fileMutexCreator);
		}

		private readonly IFileSystem fileSystem;
		private readonly IDelayedTaskFactory delayedTaskFactory;
		private readonly IFileSystemWatcherFactory fileSystemWatcherFactory;
		private readonly ILoggerFactory loggerFactory;
		private readonly IFileMutexCreator fileMutexCreator;
	}
}
