/*
 * Reports licenses to the online service as uninstalled, then deletes the ones the service
 * accepted from the local license repository. RemoveAsync holds the license-file lock and then the
 * track-file lock for the whole run. It brings the track up to date with the service, sends one
 * Uninstalled transition per license, and drops every rejected license from the caller's list. The
 * survivors are removed from the repository and marked deactivated, and the deletion events are
 * raised before a final synchronization. The caller's list and its license objects are changed in
 * place, so after the call the list holds only the licenses that were removed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using DaltaRen.Client.Contract;
using DaltaRen.Client.Contract.Engineering.SystemInteraction;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Contract.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Client.Contract.LicenseManagement.Transfer;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.LicenseManagement.StatusTracking;
using DaltaRen.Client.PersistenceModels;
using DaltaRen.Client.Threading.FileSystem;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;
using DaltaRen.Shared.Infrastructure.ServiceContract;
using DaltaRen.Shared.Infrastructure.Utilities.Event;
using LicenseStatus = DaltaRen.Client.Contract.LicenseManagement.LicenseStatus;

namespace DaltaRen.Client.LicenseManagement.Repository.Transfer
{
    /// <summary>
    /// Shared creation means the container hands out one instance for both exports, so the workflow
    /// and the change-notification subscribers share one object.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IRemoveWorkflow))]
    [Export(typeof(IRepositoryChangeNotification))]
    internal sealed class RemoveWorkflow : IRemoveWorkflow, IRepositoryChangeNotification
    {
        #region IRemoveWorkflow

        /// <summary>
        /// Awaited before LicensesDeleted is raised; both are raised only after the repository has
        /// been saved.
        /// </summary>
        public event AsyncEventHandler<LicensesChangedEventArgs> DeletingLicenses;

        public event EventHandler<LicensesChangedEventArgs> LicensesDeleted;

        /// <summary>
        /// Returns error details for rejected licenses followed by success details for removed
        /// ones; a lock failure or a failed first synchronization rejects every license with the
        /// same error.
        /// </summary>
        public async Task<IReadOnlyCollection<LicenseTransferResultDetail<ExportLicenseError>>> RemoveAsync(List<ILicense> licensesToDelete)
        {
            _logger.Debug("Preparing removing licenses.");

            // Null until acquired, so the finally block releases only the locks that were actually
            // taken.
            IFileMutexHandle licenseLock = null;
            IFileMutexHandle trackLock = null;
            List<LicenseTransferResultDetail<ExportLicenseError>> exportDetails;
            try
            {
                licenseLock = await _fileLocker.LockLicenseFileAsync().ConfigureAwait(false);
                // The track lock is taken after the license lock, and the finally block releases
                // them in the reverse order.
                trackLock = await _fileLocker.LockLicenseTrackFileAsync().ConfigureAwait(false);

                // Failing here stops the run before any transition is sent, so the repository
                // stays untouched.
                var syncResult = await _trackManager.SynchronizeLicenseStatusAsync().ConfigureAwait(false);
                if (!syncResult.IsSuccessful)
                {
                    return CreateRejectedResult(licensesToDelete, syncResult);
                }

                // This call removes the licenses the service refused from licensesToDelete, so the
                // list may shrink or become empty.
                exportDetails = await SynchronizeTrackOnServiceAsync(licensesToDelete).ConfigureAwait(false);

                // When every license was refused, or the input was empty, nothing is removed and
                // no events are raised.
                if (!licensesToDelete.Any())
                {
                    return exportDetails;
                }

                RemoveLicenseFromRepository(licensesToDelete);

                exportDetails.AddRange(TransferResultHelper.CreateExportSuccessDetails(licensesToDelete));

                var eventArgs = new LicensesChangedEventArgs(licensesToDelete);
                await EventHelper.RaiseAsync(this, DeletingLicenses, eventArgs).ConfigureAwait(false);
                EventHelper.RaiseEvent(this, LicensesDeleted, eventArgs);

                _logger.Debug("Synchronizing track file with service.");
                // The result of this second synchronization is ignored; the removal has already
                // been saved.
                await _trackManager.SynchronizeLicenseStatusAsync().ConfigureAwait(false);
                _logger.Debug("Finished synchronizing track file with service.");
            }
            catch (LockFileException)
            {
                // Any LockFileException raised inside the try ends up here, not only one from
                // acquiring the locks; other exceptions propagate after both locks are released.
                _logger.Warn("Could not acquire lock for license file.");
                return TransferResultHelper.CreateExportErrorDetails(licensesToDelete, ExportLicenseError.ObtainFileLockFailed);
            }
            finally
            {
                trackLock?.Dispose();
                licenseLock?.Dispose();
            }

            return exportDetails;
        }

        /// <summary>
        /// ClientTrackAccessDenied maps to AccessDenied, and any other error code maps to
        /// ContactOnlineServiceNotAllowed.
        /// </summary>
        private static IReadOnlyCollection<LicenseTransferResultDetail<ExportLicenseError>> CreateRejectedResult(IEnumerable<ILicense> licensesToDelete, TrackSynchronizationResult serviceCommunicationResult)
        {
            switch (serviceCommunicationResult.ErrorCode)
            {
                case DrmServiceErrorCode.ClientTrackAccessDenied:
                    return TransferResultHelper.CreateExportErrorDetails(licensesToDelete, ExportLicenseError.AccessDenied);
            }

            return TransferResultHelper.CreateExportErrorDetails(licensesToDelete, ExportLicenseError.ContactOnlineServiceNotAllowed);
        }

        private async Task<List<LicenseTransferResultDetail<ExportLicenseError>>> SynchronizeTrackOnServiceAsync(List<ILicense> licensesToDelete)
        {
            // The iterator is lazy, so ToList runs it once here; the per-license logging and the
            // UtcNow timestamps are fixed before the request is sent.
            var transitions = StatusTransitions(licensesToDelete).ToList();
            _logger.Debug("Sending license status transitions to service.");

            var response = await _trackManager.SynchronizeLicenseStatusAsync(transitions)
                                              .ConfigureAwait(false);

            // The keys the service reported as failed are collected first, so RemoveAll can filter
            // by key and each failure gets its own error detail.
            var failedLicenseKeys = TransferResultHelper.GetErrorLicenseKeys(licensesToDelete.Select(license => license.LicenseKey), response, _logger).ToList();
            licensesToDelete.RemoveAll(license => failedLicenseKeys.Contains(license.LicenseKey));

            return failedLicenseKeys
                .Select(key => TransferResultHelper.CreateExportErrorDetail(key, ExportLicenseError.ContactOnlineServiceNotAllowed))
                .ToList();
        }

        /// <summary>
        /// Each transition reports the move to Uninstalled, along with the license's customer name
        /// and its previous status converted to the service contract type.
        /// </summary>
        private IEnumerable<LicenseStatusTransition> StatusTransitions(List<ILicense> licenses)
        {
            foreach (var license in licenses)
            {
                _logger.DebugFormat("License '{0}' with status '{1}' will be removed.",
                                    _formatter.GetMaskedLicenseKey(license.LicenseKey),
                                    license.Status);
                // An Outdated license is reported as previously Active. For example, a license
                // with status Outdated goes out with PreviousStatus Active and an empty
                // HardwareId.
                LicenseStatus previousStatus = (license.Status == LicenseStatus.Outdated) ? LicenseStatus.Active : license.Status;

                // The hardware id sent is this machine's current id, not the stored one, and only
                // when the license is not Outdated and has a stored HardwareId; otherwise it is
                // empty.
                var currentHardwareId = (license.Status != LicenseStatus.Outdated) &&
                                          !string.IsNullOrEmpty(license.HardwareId) ? _hardwareInfoDetector.HardwareId : string.Empty;

                yield return new LicenseStatusTransition
                {
                    LicenseKey = license.LicenseKey,
                    ChangeDate = DateTime.UtcNow,
                    HardwareId = currentHardwareId,
                    NewStatus = Shared.Infrastructure.License.LicenseStatus.Uninstalled,
                    CustomerName = license.CustomerName,
                    PreviousStatus = previousStatus.ToServiceContractLicenseStatus()
                };
            }
        }

        /// <summary>
        /// Loads the repository once, removes all entries matching each license, and saves once,
        /// even when nothing matched.
        /// </summary>
        private void RemoveLicenseFromRepository(List<ILicense> licensesToDelete)
        {
            var licenseInfo = _licenseRepositoryAccessor.LoadFromRepository();

            foreach (var license in licensesToDelete)
            {
                // IsTheSameLicense decides the match, so several stored entries can be removed for
                // one license.
                if (licenseInfo.Licenses.RemoveAll(k => license.IsTheSameLicense(k.LicenseKey)) > 0)
                {
                    _logger.DebugFormat("Removed license: '{0}' from repository",
                                        _formatter.GetMaskedLicenseKey(license.LicenseKey));

                    // Only licenses actually found in the repository are reset, and the reset
                    // changes the caller's objects, so event subscribers see them deactivated and
                    // detached from the device.
                    license.Status = LicenseStatus.Deactivated;
                    license.HardwareId = string.Empty;
                    license.MacAddress = string.Empty;
                    license.DeviceId = Guid.Empty;
                }
            }

            _licenseRepositoryAccessor.SaveToRepository(licenseInfo);
            _logger.Debug("All licenses removed from repository");
        }

        #endregion

        #region Fields

        private readonly IDrmFileLocker _fileLocker;
        private readonly ILicenseStatusTrackManager _trackManager;
        private readonly ILicenseRepositoryAccessor _licenseRepositoryAccessor;
        private readonly ILicenseFormatter _formatter;
        private readonly IHardwareInfoDetector _hardwareInfoDetector;
        private readonly ILogger _logger;

        #endregion

        #region Constructor

        /// <summary>
        /// Runs as the constructor used by container composition; the logger is obtained once for
        /// this type.
        /// </summary>
        [ImportingConstructor]
        public RemoveWorkflow(IDrmFileLocker fileLocker,
                              ILicenseStatusTrackManager licenseStatusTrackManager,
                              ILicenseRepositoryAccessor licenseRepositoryAccessor,
                              ILicenseFormatter formatter,
                              IHardwareInfoDetector hardwareInfoDetector,
                              ILoggerFactory loggerFactory)
        {
            _fileLocker = fileLocker;
            _trackManager = licenseStatusTrackManager;
            _licenseRepositoryAccessor = licenseRepositoryAccessor;
            _formatter = formatter;
            _hardwareInfoDetector = hardwareInfoDetector;
            _logger = loggerFactory.GetLogger(typeof(RemoveWorkflow));
        }

        #endregion

        #region IDisposable

        public event EventHandler Disposing;

        #endregion

        #region IRepositoryChangeNotification

        public event AsyncEventHandler<AddingLicenseEventArgs> AddingLicenses;

        public event EventHandler<LicensesChangedEventArgs> LicensesAdded;

        public event EventHandler<LicensesChangedEventArgs> LicensesStatusUpdated;

        #endregion
    }
}
