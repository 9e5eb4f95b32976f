/*
 * Hands out file mutex handles that guard the DRM data files, pairing each file path from the path
 * provider with one of two timeouts. The license repository and license status change-track files
 * use a fixed timeout. The evaluation, status description, article and blacklist files use the
 * environment's DRM lock timeout, or a default when none is set. Every method only passes a path
 * and a timeout to the file mutex creator and returns its handle or task, so the creator decides
 * how waiting and failure are handled. The class is exported as one shared MEF instance.
 */
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.Integration;
using DaltaRen.Client.IO;
using DaltaRen.Client.Threading.FileSystem;

namespace DaltaRen.Client.FileLock
{
    [Export(typeof(IDrmFileLocker))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class DrmFileLocker : IDrmFileLocker
    {
        /// <summary>
        /// Used for the DRM file locks when the environment gives no DrmFileLockTimeout.
        /// </summary>
        public const int DefaultDrmFileLockTimeoutSeconds = 5;
        /// <summary>
        /// Fixed for the license and track file locks; the environment cannot change it.
        /// </summary>
        public const int DefaultLicenseFileLockTimeoutSeconds = 65;

        private readonly IDrmPathProvider pathProvider;
        private readonly IFileMutexCreator fileMutexCreator;
        private readonly int licenseLockTimeout;
        private readonly int drmFileLockTimeout;

        [ImportingConstructor]
        public DrmFileLocker(
            IDrmPathProvider drmPathProvider,
            IFileMutexCreator fileMutexCreator,
            IEnvironment environment)
        {
            this.pathProvider = drmPathProvider;
            this.fileMutexCreator = fileMutexCreator;

            this.licenseLockTimeout = DefaultLicenseFileLockTimeoutSeconds;
            // A null environment value selects the default. For example, a configured 10 gives 10
            // for the evaluation, status, article and blacklist locks, while the license locks
            // stay at 65.
            this.drmFileLockTimeout = environment.DrmFileLockTimeout ?? DefaultDrmFileLockTimeoutSeconds;
        }

        public IFileMutexHandle LockLicenseFile()
        {
            return this.fileMutexCreator.AcquireAccess(this.pathProvider.LicenseRepositoryFullFileName, this.licenseLockTimeout);
        }

        public Task<IFileMutexHandle> LockLicenseFileAsync()
        {
            return this.fileMutexCreator.AcquireAccessAsync(this.pathProvider.LicenseRepositoryFullFileName, this.licenseLockTimeout);
        }

        public Task<IFileMutexHandle> LockLicenseTrackFileAsync()
        {
            // The track file uses the license timeout, not the DRM file timeout.
            return this.fileMutexCreator.AcquireAccessAsync(this.pathProvider.LicenseStatusChangeTrackFullFileName, this.licenseLockTimeout);
        }

        public Task<IFileMutexHandle> LockProductEvaluationFileAsync()
        {
            return this.fileMutexCreator.AcquireAccessAsync(this.pathProvider.ProductEvaluationRepositoryFullFileName, this.drmFileLockTimeout);
        }

        public IFileMutexHandle LockProductEvaluationFile()
        {
            return this.fileMutexCreator.AcquireAccess(this.pathProvider.ProductEvaluationRepositoryFullFileName, this.drmFileLockTimeout);
        }

        public Task<IFileMutexHandle> LockAddonEvaluationFileAsync()
        {
            return this.fileMutexCreator.AcquireAccessAsync(this.pathProvider.AddonEvaluationRepositoryFullFileName, this.drmFileLockTimeout);
        }

        public IFileMutexHandle LockAddonEvaluationFile()
        {
            return this.fileMutexCreator.AcquireAccess(this.pathProvider.AddonEvaluationRepositoryFullFileName, this.drmFileLockTimeout);
        }

        public Task<IFileMutexHandle> LockLicenseStatusFileAsync()
        {
            return this.fileMutexCreator.AcquireAccessAsync(this.pathProvider.LicenseStatusDescriptionFullFileName, this.drmFileLockTimeout);
        }

        public Task<IFileMutexHandle> LockLicenseArticleFileAsync()
        {
            return this.fileMutexCreator.AcquireAccessAsync(this.pathProvider.LicenseArticleRepositoryFullFileName, this.drmFileLockTimeout);
        }

        public Task<IFileMutexHandle> LockLicenseBlacklistFileAsync()
        {
            return this.fileMutexCreator.AcquireAccessAsync(this.pathProvider.LicenseBlacklistFullFileName, this.drmFileLockTimeout);
        }
    }
}
