/*
 * Held file mutex; exposes its file name and redeclares Dispose.
 */
using System;

namespace DaltaRen.Client.Threading.FileSystem
{
    internal interface IFileMutexHandle : IDisposable
    {
        string FileName { get; }

        void Dispose();
    }
}
