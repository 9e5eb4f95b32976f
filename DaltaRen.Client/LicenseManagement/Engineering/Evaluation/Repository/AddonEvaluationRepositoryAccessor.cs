/*
 * Specializes the shared evaluation repository accessor for the add-on evaluation collection. It
 * passes the path provider's add-on evaluation file name and its other dependencies to the base
 * class, and it returns the add-on file lock through the LockEvaluationFile override.
 */
using System.ComponentModel.Composition;
using System.IO.Abstractions;
using DaltaRen.Client.AccessControl;
using DaltaRen.Client.Bootstrapping;
using DaltaRen.Client.Cryptography;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.IO;
using DaltaRen.Client.IO.FileWatching;
using DaltaRen.Client.PersistenceModels;
using DaltaRen.Client.Threading.FileSystem;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.Xml;

namespace DaltaRen.Client.LicenseManagement.Engineering.Evaluation.Repository
{
    /// <summary>
    /// One shared instance per container serves every importer of the add-on evaluation accessor.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IEvaluationRepositoryAccessor<AddonEvaluationInfoCollection>))]
    internal class AddonEvaluationRepositoryAccessor : EvaluationRepositoryAccessorBase<AddonEvaluationInfoCollection>
    {
        private readonly IDrmFileLocker _fileLocker;

        [ImportingConstructor]
        public AddonEvaluationRepositoryAccessor(
            IDrmPathProvider drmPathProvider, 
            IFile file, 
            IFileEncryptor fileEncryptor, 
            IXmlSerializer xmlSerializer, 
            IDrmFileSecurity fileAccessControl,
            IDrmFileLoadingErrorsTracker drmFileLoadingErrorsTracker,
            IFileChangeWatcherFactory fileChangeWatcherFactory,
            IDrmFileLocker fileLocker,
            ILogger logger) : base(drmPathProvider.AddonEvaluationRepositoryFullFileName, file, fileEncryptor, xmlSerializer, fileAccessControl, drmFileLoadingErrorsTracker, fileChangeWatcherFactory,  logger)
        {
            // Kept only for LockEvaluationFile, since the base constructor does not receive the
            // locker.
            _fileLocker = fileLocker;
        }
        
        /// <summary>
        /// Returns the add-on evaluation file lock handle, not the product evaluation lock that
        /// ProductEvaluationManager takes.
        /// </summary>
        protected override IFileMutexHandle LockEvaluationFile() => _fileLocker.LockAddonEvaluationFile();
    }
}
