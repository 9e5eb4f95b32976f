/*
 * Hands out file mutex handles, one kind per license-related store: licenses, status track,
 * product and add-on evaluations, status descriptions, articles and blacklist. Each handle is
 * disposable, so a caller can scope the lock with a using block.
 */
using System.Threading.Tasks;
using DaltaRen.Client.Threading.FileSystem;

namespace DaltaRen.Client.FileLock
{
    internal interface IDrmFileLocker
    {
        /// <summary>
        /// Only the license, product evaluation and add-on evaluation files also have synchronous
        /// variants; the others are asynchronous only.
        /// </summary>
        Task<IFileMutexHandle> LockLicenseFileAsync();
        IFileMutexHandle LockLicenseFile();

        Task<IFileMutexHandle> LockLicenseTrackFileAsync();

        Task<IFileMutexHandle> LockProductEvaluationFileAsync();
        IFileMutexHandle LockProductEvaluationFile();
        Task<IFileMutexHandle> LockAddonEvaluationFileAsync();
        IFileMutexHandle LockAddonEvaluationFile();

        Task<IFileMutexHandle> LockLicenseStatusFileAsync();
        Task<IFileMutexHandle> LockLicenseArticleFileAsync();
        Task<IFileMutexHandle> LockLicenseBlacklistFileAsync();
    }
}
