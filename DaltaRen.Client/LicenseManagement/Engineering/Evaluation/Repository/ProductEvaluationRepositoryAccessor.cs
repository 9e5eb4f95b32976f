/*
 * Connects the shared evaluation repository logic to the product evaluation file. The path comes
 * from IDrmPathProvider, and locking uses the DRM locker's product evaluation lock. MEF exports
 * one shared instance for EngineeringSoftwareEvaluationInfo, so all importers share a single file
 * watcher and event source.
 */
#nullable enable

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

// ReSharper disable once CheckNamespace
namespace DaltaRen.Client.LicenseManagement.Engineering.Evaluation.Repository
{
	[Export(typeof(IEvaluationRepositoryAccessor<EngineeringSoftwareEvaluationInfo>))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	internal class ProductEvaluationRepositoryAccessor : EvaluationRepositoryAccessorBase<EngineeringSoftwareEvaluationInfo>
	{
		private readonly IDrmFileLocker _drmFileLocker;

		[ImportingConstructor]
		public ProductEvaluationRepositoryAccessor(
			IDrmPathProvider drmPathProvider, IFile file, IFileEncryptor fileEncryptor, IXmlSerializer xmlSerializer,
			IDrmFileSecurity drmFileSecurity, IDrmFileLoadingErrorsTracker drmFileLoadingErrorsTracker,
			IFileChangeWatcherFactory fileChangeWatcherFactory, IDrmFileLocker drmFileLocker, ILogger logger
		)
			: base(
				drmPathProvider.ProductEvaluationRepositoryFullFileName, file, fileEncryptor, xmlSerializer,
				drmFileSecurity, drmFileLoadingErrorsTracker, fileChangeWatcherFactory, logger
			)
		{
			_drmFileLocker = drmFileLocker;
		}

		/// <summary>
		/// The base class calls this around each load and save, and the returned handle releases
		/// the lock when disposed.
		/// </summary>
		protected override IFileMutexHandle LockEvaluationFile() => _drmFileLocker.LockProductEvaluationFile();
	}
}
