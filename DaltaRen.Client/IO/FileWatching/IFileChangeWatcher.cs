using System;

namespace DaltaRen.Client.IO.FileWatching
{
    internal interface IFileChangeWatcher : IDisposable
    {
        event EventHandler FileChanged;

        /// <summary>
        /// This property will return the properly cased physical file name for watched file
        /// </summary>
        string FullFileName { get; }

        /// <summary>
        /// Returns a suppressor that controls how long FileChanged stays silent.
        /// </summary>
        IFileChangeEventSuppressor SuspendEvent();
    }
}
