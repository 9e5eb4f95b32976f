/*
 * Creates a disposable watcher that raises events when the named file changes.
 */
namespace DaltaRen.Client.IO.FileWatching
{
    internal interface IFileChangeWatcherFactory
    {
        IFileChangeWatcher WatchFile(string fileName);
    }
}
