/*
 * Acquires a mutex for a named file, synchronously or asynchronously, waiting up to a timeout
 * given in seconds.
 */
using System.Threading.Tasks;

namespace DaltaRen.Client.Threading.FileSystem
{
    internal interface IFileMutexCreator
    {
        Task<IFileMutexHandle> AcquireAccessAsync(
            string fileName,
            int timeoutSeconds);

        IFileMutexHandle AcquireAccess(
            string fileName,
            int timeoutSeconds);
    }
}
