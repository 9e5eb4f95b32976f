/*
 * Reads and writes one encrypted XML evaluation file, under a file lock that each subclass
 * supplies. Loading checks that the file exists, decrypts it, deserializes it and then checks its
 * embedded credential. A missing credential causes a rewrite. A rejected credential ends the
 * evaluation period and also rewrites the file. Every save issues a fresh credential and retires
 * the previous one. A watcher created in the constructor turns external changes to the file into
 * EvaluationRepositoryUpdated events, and its events are suspended while the accessor writes the
 * file itself.
 */
#nullable enable

using System;
using System.IO.Abstractions;
using System.Text;
using DaltaRen.Client.AccessControl;
using DaltaRen.Client.Bootstrapping;
using DaltaRen.Client.Cryptography;
using DaltaRen.Client.IO.FileWatching;
using DaltaRen.Client.PersistenceModels;
using DaltaRen.Client.Threading.FileSystem;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.Utilities.Event;
using DaltaRen.Shared.Infrastructure.Xml;

namespace DaltaRen.Client.LicenseManagement.Engineering.Evaluation.Repository
{
	internal abstract class EvaluationRepositoryAccessorBase<TEvaluationInfo> : IEvaluationRepositoryAccessor<TEvaluationInfo>
		where TEvaluationInfo : IEvaluationCredential, IEvaluationPeriodTerminator
	{
		private readonly string _evaluationFileFullName;
		private readonly IFile _file;
		private readonly IFileEncryptor _fileEncryptor;
		private readonly IXmlSerializer _xmlSerializer;
		private readonly IDrmFileSecurity _drmFileSecurity;
		private readonly IDrmFileLoadingErrorsTracker _drmFileLoadingErrorsTracker;
		private readonly ILogger _logger;
		private readonly IFileChangeWatcher _evaluationFileWatcher;

		public event AsyncEventHandler? EvaluationRepositoryUpdated;

		/// <summary>
		/// Throws EvaluationInfoLoadingException when the file is missing, decrypts to null or
		/// empty, or cannot be deserialized. The returned object may already have been written back
		/// to disk by ValidateCredential, with a new credential or a terminated period.
		/// </summary>
		public TEvaluationInfo LoadEvaluationInfo()
		{
			_logger.DebugFormat("Loading {EvaluationInfoType} from {FilePath}...", typeof(TEvaluationInfo), _evaluationFileFullName);

			using (LockEvaluationFile())
			{
				EnsureEvaluationFileExist(_evaluationFileFullName);
				// DecryptData receives the file path here and returns the decrypted text.
				var evaluationFileContent = DecryptEvaluationFileContent(_evaluationFileFullName);
				TEvaluationInfo evaluationInfo = DeserializeEvaluationFileContent(evaluationFileContent);
				ValidateCredential(evaluationInfo);
				return evaluationInfo;
			}
		}

		/// <summary>
		/// Any failure, including credential generation or serialization, is logged and rethrown as
		/// EvaluationInfoWritingException. On success evaluationInfo.Credential holds the newly
		/// generated credential.
		/// </summary>
		public void SaveEvaluationInfo(TEvaluationInfo evaluationInfo)
		{
			_logger.DebugFormat("Saving {EvaluationInfoType}...", typeof(TEvaluationInfo));
			using (LockEvaluationFile())
			{
				try
				{
					// Suspending the watcher stops this write from raising
					// EvaluationRepositoryUpdated as though the file had changed externally.
					using (_evaluationFileWatcher.SuspendEvent())
					{
						SaveEvaluationInfoInternal(evaluationInfo, _evaluationFileFullName);
					}
				}
				catch (Exception ex)
				{
					_logger.Warn("Failed to write evaluation information file.", ex);
					throw new EvaluationInfoWritingException(ex);
				}
			}
		}

		/// <summary>
		/// Subclasses choose which mutex guards the evaluation file, and disposing the returned
		/// handle releases it.
		/// </summary>
		protected abstract IFileMutexHandle LockEvaluationFile();

		protected EvaluationRepositoryAccessorBase(
			string evaluationFileFullName, IFile file, IFileEncryptor fileEncryptor, IXmlSerializer xmlSerializer,
			IDrmFileSecurity drmFileSecurity, IDrmFileLoadingErrorsTracker drmFileLoadingErrorsTracker,
			IFileChangeWatcherFactory fileChangeWatcherFactory, ILogger logger
		)
		{
			_evaluationFileFullName = evaluationFileFullName;
			_file = file;
			_fileEncryptor = fileEncryptor;
			_xmlSerializer = xmlSerializer;
			_drmFileSecurity = drmFileSecurity;
			_drmFileLoadingErrorsTracker = drmFileLoadingErrorsTracker;
			_logger = logger;
			// The watcher is created and subscribed during construction, so change events can
			// arrive as soon as the constructor finishes.
			_evaluationFileWatcher = fileChangeWatcherFactory.WatchFile(_evaluationFileFullName);
			_evaluationFileWatcher.FileChanged += EvaluationFileWatcher_FileChanged;
		}

		/// <summary>
		/// The task from RaiseAsync is discarded, so the watcher callback returns without waiting
		/// for subscribers.
		/// </summary>
		private void EvaluationFileWatcher_FileChanged(object? sender, EventArgs e) =>
			_ = EventHelper.RaiseAsync(this, EvaluationRepositoryUpdated, EventArgs.Empty);

		/// <summary>
		/// A null or empty decryption result is treated as failure rather than returned.
		/// </summary>
		private string DecryptEvaluationFileContent(string fileContent)
		{
			var decryptedFileContent = _fileEncryptor.DecryptData(fileContent);

			if (!string.IsNullOrEmpty(decryptedFileContent)) return decryptedFileContent;
			var message = string.Format("Cannot decrypt {0} file.", typeof(TEvaluationInfo));
			_logger.Warn(message);
			throw new EvaluationInfoLoadingException(EvaluationInfoLoadingError.CannotDecryptEvaluationFile, message);
		}

		private void EnsureEvaluationFileExist(string filePath)
		{
			if (_file.Exists(filePath)) return;
			var message = string.Format("{0} file doesn't exist.", typeof(TEvaluationInfo));
			_logger.Debug(message);
			throw new EvaluationInfoLoadingException(EvaluationInfoLoadingError.EvaluationFileNotExist, message);
		}

		/// <summary>
		/// The new credential is assigned before serialization so that it ends up in the written
		/// file. The old credential is invalidated only after EncryptData succeeds. If encryption
		/// throws, the new credential is invalidated and the old one is put back, which leaves the
		/// object as it was before the call.
		/// </summary>
		private void SaveEvaluationInfoInternal(TEvaluationInfo evaluationInfo, string filePath)
		{
			var oldCredential = evaluationInfo.Credential;
			var credential = _drmFileSecurity.GenerateCredential();
			evaluationInfo.Credential = credential;
			var evaluationFileContent = _xmlSerializer.Serialize(evaluationInfo, Encoding.UTF8);
			try
			{
				_fileEncryptor.EncryptData(evaluationFileContent, filePath);
			}
			catch
			{
				_drmFileSecurity.InvalidateCredential(credential);
				evaluationInfo.Credential = oldCredential;
				throw;
			}

			_drmFileSecurity.InvalidateCredential(oldCredential);
		}

		/// <summary>
		/// An empty Guid means the file has no credential yet, so the file is saved once to give it
		/// one. Only InvalidCredentialException is caught here, so any other exception from
		/// VerifyCredential escapes LoadEvaluationInfo.
		/// </summary>
		private void ValidateCredential(TEvaluationInfo evaluationInfo)
		{
			if (evaluationInfo.Credential == Guid.Empty)
			{
				_logger.Debug("There is no credential present in evaluation file.");
				// Write existing file to update Credential 
				SaveEvaluationInfo(evaluationInfo);
				return;
			}

			try
			{
				_drmFileSecurity.VerifyCredential(evaluationInfo.Credential);
			}
			catch (InvalidCredentialException ice)
			{
				_logger.Debug("The credential present in evaluation file is invalid.", ice);
				_logger.Info("Terminate the evaluation period because of tamper.");
				// The tamper is recorded in the error tracker, and the terminated period is then
				// saved so that it persists to the next load.
				_drmFileLoadingErrorsTracker.AddError(DrmFileType.EvaluationFile,
				                                      DrmFileLoadingError.InvalidCredentialInEvaluationFile);
				evaluationInfo.TerminateEvaluationPeriod();
				SaveEvaluationInfo(evaluationInfo);
			}
		}

		/// <summary>
		/// Any serializer exception is wrapped as CannotDeserializeEvaluationFile, with the
		/// original kept as the inner exception.
		/// </summary>
		private TEvaluationInfo DeserializeEvaluationFileContent(string fileContent)
		{
			try
			{
				return _xmlSerializer.Deserialize<TEvaluationInfo>(fileContent);
			}
			catch (Exception ex)
			{
				_logger.Warn("Failed to deserialize evaluation information file.", ex);
				throw new EvaluationInfoLoadingException(
					EvaluationInfoLoadingError.CannotDeserializeEvaluationFile,
					"Failed to deserialize evaluation information file.", ex
				);
			}
		}

	}
}
