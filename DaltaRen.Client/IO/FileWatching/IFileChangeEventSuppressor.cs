using System;

namespace DaltaRen.Client.IO.FileWatching
{
    /// <summary>
    /// Suppresses the change events of a file watcher until it is disposed.
    /// </summary>
    internal interface IFileChangeEventSuppressor : IDisposable
    {
    }
}
