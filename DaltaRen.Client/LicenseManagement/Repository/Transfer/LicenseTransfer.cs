/*
 * Moves licenses between installations. Export removes the selected licenses from the local
 * repository and writes them to a caller stream as UTF-8 XML that is then encrypted; import
 * decrypts such a stream, checks each license against the local repository and the online status
 * service, and adds the acceptable ones. Both public entry points first ask for the user's
 * agreement when the online service cannot be contacted. They then work under locks from the DRM
 * file locker: the license file for export, and the license track file plus the license file for
 * import. Per-license problems are collected as error details instead of being thrown, so one call
 * can succeed for some keys and fail for others.
 */
namespace DaltaRen.Client.LicenseManagement.Repository.Transfer
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using Client.Threading.FileSystem;
    using DaltaRen.Client.Contract;
    using DaltaRen.Client.Contract.Integration;
    using DaltaRen.Client.Contract.LicenseManagement;
    using DaltaRen.Client.Contract.LicenseManagement.DrmServiceCommunication;
    using DaltaRen.Client.Contract.LicenseManagement.Transfer;
    using DaltaRen.Client.Cryptography;
    using DaltaRen.Client.FileLock;
    using DaltaRen.Client.LicenseManagement.DrmServiceCommunication;
    using DaltaRen.Client.LicenseManagement.StatusTracking;
    using DaltaRen.Client.PersistenceModels;
    using DaltaRen.Contract.Logging;
    using DaltaRen.Shared.Infrastructure.License;
    using DaltaRen.Shared.Infrastructure.ServiceContract;
    using DaltaRen.Shared.Infrastructure.Xml;
    using LicenseStatus = DaltaRen.Client.Contract.LicenseManagement.LicenseStatus;
    using ServiceLicenseStatus = DaltaRen.Shared.Infrastructure.License.LicenseStatus;

    /// <summary>
    /// Exported to MEF as ILicenseTransfer with a shared creation policy, so the container hands
    /// out one instance. That instance keeps only readonly dependencies and no per-call state.
    /// </summary>
    [Export(typeof(ILicenseTransfer))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class LicenseTransfer : ILicenseTransfer
    {
        #region Constructors

        /// <summary>
        /// Most collaborators are taken from the common component provider; the workflows,
        /// encryptor and status services are injected directly.
        /// </summary>
        [ImportingConstructor]
        public LicenseTransfer(
            Composition.ICommonComponentProvider componentProvider,
            ILicenseRepositoryExtended licenseRepository,
            IRemoveWorkflow removeWorkflow,
            IOblerioKeyEncryptor oblerioKeyEncryptor,
            ILicenseStatusSynchronizer licenseStatusSynchronizer,
            IAddWorkflow addWorkflow,
            ILicenseStatusTrackManager licenseStatusTrackManager)
        {
            this._drmFileLocker = componentProvider.DrmFileLocker;
            this._licenseRepository = licenseRepository;
            this._drmEnvironment = componentProvider.Environment;
            this._licenseHelper = componentProvider.LicenseHelper;
            this._licenseFormatter = componentProvider.LicenseFormatter;
            this._removeWorkflow = removeWorkflow;
            this._oblerioKeyEncryptor = oblerioKeyEncryptor;
            this._licenseCreator = componentProvider.PersistenceLicenseCreator;
            this._xmlSerializer = componentProvider.XmlSerializer;
            this._licenseStatusSynchronizer = licenseStatusSynchronizer;
            this._licenseStatusTrackManager = licenseStatusTrackManager;
            this._addWorkflow = addWorkflow;
            // The logger is obtained once for this type and shared by all calls.
            this._logger = componentProvider.LoggerFactory.GetLogger(typeof(LicenseTransfer));
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the task of the local async function, so an invalid argument surfaces as a
        /// faulted task rather than a synchronous throw.
        /// </summary>
        public Task<LicenseTransferResult<ExportLicenseError>> ExportLicensesAsync(IEnumerable<string> maskedLicenseKeys, System.IO.Stream outputStream)
        {
            return FileLockRoutineAsync();

            async Task<LicenseTransferResult<ExportLicenseError>> FileLockRoutineAsync()
            {
                this._logger.Debug("ExportLicensesAsync() is called.");
                // The null-conditional turns a null sequence into a null array, which
                // ValidateExportRequest then rejects. The sequence is also enumerated only once
                // and the array is reused for every later step.
                var maskedLicenseKeyArray = maskedLicenseKeys?.ToArray();
                this.ValidateExportRequest(maskedLicenseKeyArray, outputStream);
                // The agreement is requested only when the environment reports it cannot already
                // contact the online service. A refusal returns ContactOnlineServiceNotAllowed for
                // the requested keys without touching any lock or the repository.
                if (!this._drmEnvironment.CanContactOnlineService)
                {
                    var canExecuteOperations = this._drmEnvironment.RequestOnlineOperationAgreement(OnlineOperation.LicenseTransfer);
                    if (!canExecuteOperations)
                    {
                        this._logger.Warn("ExportLicensesAsync() online operation is not requested or denied by user.");
                        return TransferResultHelper.CreateExportErrorResult(maskedLicenseKeyArray, ExportLicenseError.ContactOnlineServiceNotAllowed);
                    }
                }
                // Only the locked work is inside this try, so TransferLicenseException thrown by
                // ValidateExportRequest reaches the caller unwrapped.
                try
                {
                    var exportErrorDetails = await this.ExportLicensesWithFileLockAsync(maskedLicenseKeyArray, outputStream)
                        .ConfigureAwait(false);

                    this._logger.Debug("ExportLicensesAsync() Method successfully execute.");
                    return new LicenseTransferResult<ExportLicenseError>(exportErrorDetails);
                }
                catch (LockFileException)
                {
                    this._logger.Warn("An exception indicates the lock file could not be locked in ExportLicensesAsync().");
                    return TransferResultHelper.CreateExportErrorResult(maskedLicenseKeyArray, ExportLicenseError.ObtainFileLockFailed);
                }
                catch (Exception exception)
                {
                    // Any other failure is logged and rethrown as TransferLicenseException, with
                    // the original exception kept as the inner exception.
                    this._logger.WarnFormat(" {0} exception was thrown in transferring licenses: ", exception);
                    throw new TransferLicenseException("Exception occurred when transferring licenses.", exception);
                }
            }
        }

        /// <summary>
        /// Asynchronously starts the transfer licenses process.
        /// </summary>
        /// <param name="inputStream">
        /// Input stream must contain encrypted license information which are provided by Export operation.
        /// </param>
        /// <returns>Task object whose result can include ImportLicenseResult.</returns>
        /// <exception cref="TransferLicenseException">
        /// This exception may be thrown by raises when Transfer licenses does not succeeded because of internal error.
        /// </exception>
        public Task<LicenseTransferResult<ImportLicenseError>> ImportLicensesAsync(System.IO.Stream inputStream)
        {
            // As in ExportLicensesAsync, the returned task carries every exception, including
            // stream and decryption errors.
            return FileLockRoutineAsync();

            async Task<LicenseTransferResult<ImportLicenseError>> FileLockRoutineAsync()
            {
                this._logger.Debug("ImportLicensesAsync() is called.");

                //Get licenses in input stream
                var licenses = this.ReadLicensesFromInputStream(inputStream);

                // The stream has already been decrypted and parsed at this point, so an unreadable
                // or empty file fails before the user is asked and before any lock is taken.
                if (!this._drmEnvironment.CanContactOnlineService)
                {
                    var canExecuteOperations = this._drmEnvironment.RequestOnlineOperationAgreement(OnlineOperation.LicenseTransfer);
                    if (!canExecuteOperations)
                    {
                        this._logger.Debug("ImportLicensesAsync() online operation is not requested or denied by user.");
                        return TransferResultHelper.CreateImportErrorResult(licenses, ImportLicenseError.ContactOnlineServiceNotAllowed);
                    }
                }

                // Unlike export, the parsed licenses, not caller keys, are used to build the error
                // results below.
                try
                {
                    var importErrorDetails = await this.ImportLicensesWithFileLockAsync(licenses).ConfigureAwait(false);

                    this._logger.Debug("ImportLicensesAsync() Method successfully execute.");
                    return new LicenseTransferResult<ImportLicenseError>(importErrorDetails);
                }
                catch (LockFileException)
                {
                    this._logger.Warn("An exception indicates the lock file could not be locked in ImportLicensesAsync().");
                    return TransferResultHelper.CreateImportErrorResult(licenses, ImportLicenseError.ObtainFileLockFailed);
                }
                catch (Exception exception)
                {
                    this._logger.WarnFormat(" {0} exception was thrown in transferring licenses: ", exception);
                    throw new TransferLicenseException("Exception occurred when transferring licenses.", exception);
                }
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Runs the export while holding the license file lock. It returns the error details for
        /// rejected keys plus whatever the remove workflow reports.
        /// </summary>
        private async Task<List<LicenseTransferResultDetail<ExportLicenseError>>> ExportLicensesWithFileLockAsync(IEnumerable<string> maskedLicenseKeys, System.IO.Stream outputStream)
        {
            // The lock covers the whole read, validate, remove and encrypt sequence and is
            // released when the using block ends, also on exceptions.
            using (var licenseFileMutexHandle = await this._drmFileLocker.LockLicenseFileAsync().ConfigureAwait(false))
            {
                var allLicenses = this._licenseRepository.GetAllLicenses();
                // Splits the requested keys into licenses to export and per-key error details,
                // judged against a single snapshot of the repository.
                this.ValidateExportingLicenses(maskedLicenseKeys, allLicenses, out var exportingLicenses, out var exportErrorDetails);

                // When every key was rejected, RemoveAsync is not called and nothing is written to
                // the output stream.
                if (!exportingLicenses.Any())
                {
                    return exportErrorDetails;
                }

                // Removal from the local repository happens before encryption, and its per-license
                // results are appended to the validation errors.
                var removeErrorDetails = await this._removeWorkflow.RemoveAsync(exportingLicenses).ConfigureAwait(false);
                exportErrorDetails.AddRange(removeErrorDetails);

                // If the list is empty here, nothing is encrypted and the stream is left
                // untouched.
                if (!exportingLicenses.Any())
                {
                    return exportErrorDetails;
                }

                // Only licenses that got this far are serialized into the stream, all together as
                // one encrypted document.
                this.EncryptLicenses(exportingLicenses, outputStream);
                this._logger.DebugFormat("{0} licenses with ({1}) are encrypted and exported successfully",
                    exportingLicenses.Count,
                    string.Join(", ", exportingLicenses.Select(a => this._licenseFormatter.GetMaskedLicenseKey(a.LicenseKey))));
                return exportErrorDetails;
            }
        }

        /// <summary>
        /// Runs the import while holding the license track file lock and the license file lock. It
        /// returns the per-license errors from validation plus the add workflow's results.
        /// </summary>
        private async Task<List<LicenseTransferResultDetail<ImportLicenseError>>> ImportLicensesWithFileLockAsync(IReadOnlyCollection<License> licenses)
        {
            // The track file lock is taken first and the license file lock second; the using
            // statements release them in reverse order.
            using (var trackFileMutexHandle = await this._drmFileLocker.LockLicenseTrackFileAsync().ConfigureAwait(false))
            using (var licenseFileMutexHandle = await this._drmFileLocker.LockLicenseFileAsync().ConfigureAwait(false))
            {
                // The local status tracking is synchronized before anything else. If that fails,
                // every license in the file fails with the same error and nothing is added.
                var trackSynchronizationResult = await this._licenseStatusTrackManager.SynchronizeLicenseStatusAsync().ConfigureAwait(false);
                if (!trackSynchronizationResult.IsSuccessful)
                {
                    return CreateTrackSynchronizationErrorDetails(licenses, trackSynchronizationResult).ToList();
                }

                // A single request fetches the online status of all imported licenses. Any
                // non-zero overall ResultCode fails every license with SynchronizeStatusFailed.
                var response = await this._licenseStatusSynchronizer.GetLicenseStatusAsync(licenses).ConfigureAwait(false);
                if (response.ResultCode != 0)
                {
                    this._logger.Debug("License status were not synced successfully with drm service in license transfer.");
                    return TransferResultHelper.CreateImportErrorDetails(licenses, ImportLicenseError.SynchronizeStatusFailed).ToList();
                }

                // Per-license results from the status response decide which licenses may be added.
                this.ValidateImportingLicenses(licenses, response.Results, out var importingLicenses, out var importErrorDetails);

                // When no license passed validation, the add workflow is not called.
                if (!importingLicenses.Any())
                {
                    this._logger.Debug("There is no valid license, No license should be imported in transfer.");
                    return importErrorDetails;
                }

                // The add workflow's per-license results are appended after the validation errors.
                var addResult = await this._addWorkflow.AddAsync(importingLicenses).ConfigureAwait(false);
                importErrorDetails.AddRange(addResult);

                return importErrorDetails;
            }
        }

        /// <summary>
        /// Maps a failed track synchronization to one error for every license: error code 5 gives
        /// ContactOnlineServiceNotAllowed, and any other code gives SynchronizeStatusFailed.
        /// </summary>
        private static IEnumerable<LicenseTransferResultDetail<ImportLicenseError>> CreateTrackSynchronizationErrorDetails(IEnumerable<License> licenses, TrackSynchronizationResult trackSynchronizationResult)
        {
            return trackSynchronizationResult.ErrorCode == 5
                ? TransferResultHelper.CreateImportErrorDetails(licenses, ImportLicenseError.ContactOnlineServiceNotAllowed)
                : TransferResultHelper.CreateImportErrorDetails(licenses, ImportLicenseError.SynchronizeStatusFailed);
        }

        /// <summary>
        /// Rejects the request before any online or lock work. A null or zero-length key array, or
        /// a null stream, throws TransferLicenseException.
        /// </summary>
        private void ValidateExportRequest(string[] maskedLicenseKeys, System.IO.Stream outputStream)
        {
            if ((maskedLicenseKeys == null) || (maskedLicenseKeys.Length == 0))
            {
                this._logger.Debug("A valid license selection must be provided for the export.");
                throw new TransferLicenseException("A valid license selection must be provided for the export.");
            }
            if (outputStream == null)
            {
                this._logger.Debug("A writable stream must be provided for the export.");
                throw new TransferLicenseException("A writable stream must be provided for the export.");
            }

            // Keys are logged only in masked form.
            this._logger.DebugFormat("Input is valid. {0} license(s) will be exported: {1}", maskedLicenseKeys.Length,
                string.Join(", ", maskedLicenseKeys.Select(this.GetMaskedLicenseKeyString)));
        }

        /// <summary>
        /// Checks each requested key in a fixed order: not found, not transferable, unbindable
        /// (accepted at once), time limited, runtime. The first failing check decides the error
        /// recorded for that key.
        /// </summary>
        private void ValidateExportingLicenses(IEnumerable<string> maskedLicenseKeys,
            IReadOnlyCollection<ILicense> allLicenses, out List<ILicense> exportingLicenses,
            out List<LicenseTransferResultDetail<ExportLicenseError>> exportErrorDetails)
        {
            exportingLicenses = new List<ILicense>();
            exportErrorDetails = new List<LicenseTransferResultDetail<ExportLicenseError>>();

            foreach (var maskedLicenseKey in maskedLicenseKeys)
            {
                var maskedLicenseKeyString = this._licenseFormatter.GetMaskedLicenseKey(maskedLicenseKey);
                // Matching uses IsTheSameLicense against the masked key and takes the first hit. A
                // key given twice therefore adds the same license twice.
                var license = allLicenses.FirstOrDefault(a => a.IsTheSameLicense(maskedLicenseKey));
                if (license == null)
                {
                    this._logger.Warn($"License for {maskedLicenseKeyString} not found. Skip");
                    exportErrorDetails.Add(TransferResultHelper.CreateExportErrorDetail(maskedLicenseKey, ExportLicenseError.LicenseNotFound));
                    continue;
                }

                if (!license.ArticleInfo.Transferable)
                {
                    this._logger.Warn($"{maskedLicenseKeyString} does not support license transfer. Skip");
                    exportErrorDetails.Add(TransferResultHelper.CreateExportErrorDetail(maskedLicenseKey, ExportLicenseError.NonTransferableLicense));
                    continue;
                }

                // Unbindable licenses skip the time-limited and runtime checks. For example, a
                // time-limited license in Unbindable status is exported, while the same license in
                // another status gets InUseTimeLimitedLicense.
                if (IsUnbindableLicense(license))
                {
                    exportingLicenses.Add(license);
                    continue;
                }

                if (this._licenseHelper.IsTimeLimitedLicense(license.ArticleNumber))
                {
                    this._logger.Warn($"{maskedLicenseKeyString} is time limited license. Skip");
                    exportErrorDetails.Add(TransferResultHelper.CreateExportErrorDetail(maskedLicenseKey, ExportLicenseError.InUseTimeLimitedLicense));
                    continue;
                }

                if (this._licenseHelper.IsRuntimeLicense(license.ArticleNumber))
                {
                    this._logger.Warn($"{maskedLicenseKeyString} is Runtime license. Skip");
                    exportErrorDetails.Add(TransferResultHelper.CreateExportErrorDetail(maskedLicenseKey, ExportLicenseError.InUseRuntimeLicense));
                    continue;
                }
                exportingLicenses.Add(license);
            }
        }

        /// <summary>
        /// Passed as a method group when logging the requested masked keys.
        /// </summary>
        private string GetMaskedLicenseKeyString(string maskedLicenseKey)
        {
            return this._licenseFormatter.GetMaskedLicenseKey(maskedLicenseKey);
        }

        /// <summary>
        /// True only for the Unbindable and UnbindableValid statuses.
        /// </summary>
        private static bool IsUnbindableLicense(ILicense license)
        {
            return
                 license.Status == LicenseStatus.Unbindable ||
                 license.Status == LicenseStatus.UnbindableValid;
        }

        /// <summary>
        /// Masks the key of a license object rather than a raw key string.
        /// </summary>
        private string GetMaskedLicenseKeyString(ILicense license)
        {
            return this._licenseFormatter.GetMaskedLicenseKey(license.LicenseKey);
        }

        /// <summary>
        /// Decides per imported license whether it may be added, recording exactly one error detail
        /// for each rejected license.
        /// </summary>
        private void ValidateImportingLicenses(IEnumerable<License> licenses, IList<GetLicenseStatusResult> licenseStatusResults,
            out List<License> importingLicenses, out List<LicenseTransferResultDetail<ImportLicenseError>> importErrorDetails)
        {
            // Local license models are loaded once per call and reused for every license in the
            // file.
            var modelList = this._licenseRepository.GetAllLicenseModels();
            importingLicenses = new List<License>();
            importErrorDetails = new List<LicenseTransferResultDetail<ImportLicenseError>>();

            foreach (var license in licenses)
            {
                var maskedLicenseKeyString = this._licenseFormatter.GetMaskedLicenseKey(license.LicenseKey);

                // A license already present locally is rejected as AlreadyEnteredLicense before
                // its online status is even looked at.
                var exists = modelList.FirstOrDefault(a => a.IsTheSameLicense(license.LicenseKey));
                if (exists != null)
                {
                    this._logger.Warn($"{maskedLicenseKeyString} license already exists. Skip");
                    importErrorDetails.Add(TransferResultHelper.CreateImportErrorDetail(license.LicenseKey, ImportLicenseError.AlreadyEnteredLicense));
                    continue;
                }

                // The status result is matched by exact string equality on LicenseKey.
                var licenseStatus = licenseStatusResults.FirstOrDefault(a => a.LicenseKey == license.LicenseKey);

                // A missing status result and a result code of 30001 are treated the same way, as
                // SynchronizeStatusFailed.
                if ((licenseStatus == null) || (licenseStatus.ResultCode == 30001))
                {
                    this._logger.Warn($"{maskedLicenseKeyString} failed to get license status. Skip");
                    importErrorDetails.Add(TransferResultHelper.CreateImportErrorDetail(license.LicenseKey, ImportLicenseError.SynchronizeStatusFailed));
                    continue;
                }

                // Only Unbound and Transferred are accepted. For example, a license reported in
                // any other status is rejected as UsedLicense and the status is written to the
                // log.
                if ((licenseStatus.LicenseStatus != ServiceLicenseStatus.Unbound) &&
                    (licenseStatus.LicenseStatus != ServiceLicenseStatus.Transferred))
                {
                    this._logger.Warn(
                        $"{maskedLicenseKeyString} must not be in {licenseStatus.LicenseStatus} status. Skip");
                    importErrorDetails.Add(TransferResultHelper.CreateImportErrorDetail(license.LicenseKey, ImportLicenseError.UsedLicense));
                    continue;
                }

                importingLicenses.Add(license);
            }
        }

        /// <summary>
        /// Converts the contract licenses to persistence entities, wraps them in one
        /// TransferLicenseInfo, serializes that to UTF-8 XML and encrypts it into the output
        /// stream. ValidateAndTryParseEncryptedData reverses these steps on import.
        /// </summary>
        private void EncryptLicenses(IEnumerable<ILicense> licenses, System.IO.Stream outputStream)
        {
            var entities = licenses.Select(this._licenseCreator.FromLicenseContractModel).ToList();

            var transferInfo = new TransferLicenseInfo { Licenses = entities };

            var serialized = this._xmlSerializer.Serialize(transferInfo, Encoding.UTF8);

            this._oblerioKeyEncryptor.EncryptString(serialized, outputStream);
        }

        /// <summary>
        /// Returns the licenses from an encrypted transfer file; a file whose license list is null
        /// or empty throws TransferLicenseException.
        /// </summary>
        private List<License> ReadLicensesFromInputStream(System.IO.Stream inputStream)
        {
            var result = this.ValidateAndTryParseEncryptedData(inputStream);

            var licenses = result.Licenses;

            if ((licenses == null) || !licenses.Any())
            {
                this._logger.Warn("The .dat file contains an empty license list.");
                throw new TransferLicenseException("The .dat file contains an empty license list.");
            }
            return licenses;
        }

        /// <summary>
        /// Throws TransferLicenseException for a null stream or for decrypted text that is null or
        /// empty.
        /// </summary>
        private TransferLicenseInfo ValidateAndTryParseEncryptedData(System.IO.Stream inputStream)
        {
            if (inputStream == null)
            {
                this._logger.Warn("Given inputStream to decrypt should not be null.");
                throw new TransferLicenseException("Given inputStream to decrypt should not be null.");
            }

            // Exceptions from decryption itself are not caught here and reach the caller of
            // ImportLicensesAsync unwrapped.
            var decrypted = this._oblerioKeyEncryptor.DecryptToString(inputStream);

            if (string.IsNullOrEmpty(decrypted))
            {
                this._logger.Warn("Decrypted data should not be null or empty string.");
                throw new TransferLicenseException("Decrypted data should not be null or empty string.");
            }

            // Any deserialization failure is replaced by TransferLicenseException without the
            // original exception attached.
            try
            {
                return this._xmlSerializer.Deserialize<TransferLicenseInfo>(decrypted);
            }
            catch (Exception)
            {
                this._logger.Warn("Decrypted data is invalid. (Parse error)");
                throw new TransferLicenseException("Decrypted data is invalid. (Parse error)");
            }
        }

        #endregion

        #region Fields
        /// <summary>
        /// Supplies the license file and license track file locks; every change to the repository
        /// happens while one of them is held.
        /// </summary>
        private readonly IDrmFileLocker _drmFileLocker;

        private readonly ILicenseRepositoryExtended _licenseRepository;

        private readonly IEnvironment _drmEnvironment;

        private readonly ILicenseHelper _licenseHelper;

        private readonly ILicenseFormatter _licenseFormatter;

        private readonly IRemoveWorkflow _removeWorkflow;

        /// <summary>
        /// The same encryptor writes export files and reads import files, so both sides depend on
        /// its format.
        /// </summary>
        private readonly IOblerioKeyEncryptor _oblerioKeyEncryptor;

        /// <summary>
        /// Converts contract licenses into the persistence model that is serialized for export.
        /// </summary>
        private readonly IPersistenceLicenseCreator _licenseCreator;

        private readonly IXmlSerializer _xmlSerializer;

        /// <summary>
        /// Queries the online service for license statuses during import.
        /// </summary>
        private readonly ILicenseStatusSynchronizer _licenseStatusSynchronizer;

        private readonly IAddWorkflow _addWorkflow;

        /// <summary>
        /// Synchronizes local status tracking before an import is validated.
        /// </summary>
        private readonly ILicenseStatusTrackManager _licenseStatusTrackManager;

        private readonly ILogger _logger;
        #endregion
    }
}
