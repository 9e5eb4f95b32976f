/*
 * Reconciles stored license models with the licenses a DRM device reports, for three cases: after
 * an upload, for licenses to be assigned, and for licenses removed from or no longer on the
 * device. Each entry point reads every model from the repository once and matches incoming
 * licenses to models by key. Matches then go into two lists: models to create and existing models
 * to update. Along the way it sets status, hardware ID, MAC address and device ID, and records
 * status transitions with the status tracker. Both lists reach the repository together at the end,
 * new models first. The assignment path then asynchronously deletes runtime-evaluation extension
 * licenses.
 */
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.ContractModels;
using DaltaRen.Client.LicenseManagement;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Client.LicenseManagement.StatusTracking;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;
using LicenseStatus = DaltaRen.Client.Contract.LicenseManagement.LicenseStatus;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;

namespace DaltaRen.Client.Device.Synchronization
{
    /// <summary>
    /// Shared MEF part, so one instance serves every caller; all its fields are readonly injected
    /// services, and each call keeps its working lists in locals.
    /// </summary>
    [Export(typeof(ILicenseStatusUpdater))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class LicenseStatusUpdater : ILicenseStatusUpdater
    {
        private readonly ILicenseRepositoryExtended _licenseRepository;
        private readonly ILicenseFormatter _licenseFormatter;
        private readonly ILicenseStatusTrackManager _licenseStatusTracker;
        private readonly ILicenseHelper _licenseHelper;
        private readonly ILicenseBlacklistManager _licenseBlacklistManager;
        private readonly ILicenseModelCreator _licenseModelCreator;
        private readonly ILogger _logger;

        [ImportingConstructor]
        public LicenseStatusUpdater(
            ILicenseRepositoryExtended licenseRepository,
            ILicenseFormatter licenseFormatter,
            ILicenseStatusTrackManager licenseStatusTracker,
            ILicenseHelper licenseHelper,
            ILicenseBlacklistManager licenseBlacklistManager,
            ILicenseModelCreator licenseModelCreator,
            ILoggerFactory loggerFactory)
        {
            _licenseRepository = licenseRepository;
            _licenseFormatter = licenseFormatter;
            _licenseStatusTracker = licenseStatusTracker;
            _licenseHelper = licenseHelper;
            _licenseBlacklistManager = licenseBlacklistManager;
            _licenseModelCreator = licenseModelCreator;
            _logger = loggerFactory.GetLogger(typeof(LicenseStatusUpdater));
        }

        /// <summary>
        /// Both log lines read the device info, so a null argument or a null license list throws
        /// before any repository access.
        /// </summary>
        public void UpdateStatusAfterUploading(IDeviceLicensingInfo deviceLicensingInfo)
        {
            _logger.DebugFormat("Updating '{0}' licenses on DRM device with ID '{1}' after uploading...", deviceLicensingInfo.Licenses.Count, deviceLicensingInfo.DeviceId);
            UpdateStatusOfLicensesFromDataDescriptorWithHardwareIdCheck(deviceLicensingInfo);
            _logger.Debug("Licenses updating after uploading done.");
        }

        /// <summary>
        /// Sets only the status, from the article's transferability; unlike SetAssignedData, it
        /// leaves hardware ID, device ID and expiration alone and records no tracker entry.
        /// </summary>
        public void SetStatusForDeviceSideLicense(ILicense license) => license.Status = license.ArticleInfo.Transferable ? LicenseStatus.ASSIGNED : LicenseStatus.NON_TRANSFERABLE_ASSIGNED;

        public void UpdateRemovedOrNotOnDeviceLicenses(IDeviceLicensingInfo deviceLicensingInfo, StorageLocation storageLocation, IEnumerable<ILicense> deviceLicenses)
        {
            _logger.Debug("Updating removed or not on device licenses...");
            // One snapshot of all models is taken here and passed down, so every device license in
            // the loop is matched against the same collection.
            var allLicenses = _licenseRepository.GetAllLicenseModels();
            UpdateRemovedOrNotOnDeviceLicensesInternal(deviceLicensingInfo, storageLocation, deviceLicenses, allLicenses);
            _logger.Debug("Removed or not on device licenses updating done.");
        }

        public Task UpdateAssignedLicensesAsync(IDeviceLicensingInfo deviceLicensingInfo, StorageLocation storageLocation, IEnumerable<ILicense> licenses)
        {
            _logger.Debug("Updating assigned licenses...");
            // Materialised once because the licenses are walked twice, for assignment and then for
            // runtime-evaluation removal; an array input is reused as is.
            var availableLicenses = licenses as ILicense[] ?? licenses.ToArray();

            // Runs synchronously before the task is created, so its exceptions are thrown directly
            // rather than faulting the returned task, and its repository writes finish before any
            // deletion starts.
            UpdateAssignedLicensesInternal(deviceLicensingInfo, storageLocation, availableLicenses);

            // Licenses just assigned above can be deleted here again if their article marks them
            // as runtime-evaluation extensions.
            return RemoveRuntimeEvaluationLicenses(availableLicenses);
        }

        /// <summary>
        /// Device and MemoryCard map to their own IDs; Unknown or any other location yields an
        /// empty string.
        /// </summary>
        private static string GetHardwareId(IDeviceLicensingInfo deviceLicensingInfo, StorageLocation storageLocation)
        {
            var hardwareId = string.Empty;

            if (storageLocation == StorageLocation.Device)
            {
                hardwareId = deviceLicensingInfo.DeviceHardwareId;
            }
            else if (storageLocation == StorageLocation.MemoryCard)
            {
                hardwareId = deviceLicensingInfo.MemoryCardHardwareId;
            }

            return hardwareId;
        }

        /// <summary>
        /// Matches keys through the formatter's comparison, while the other two paths use the
        /// model's own IsTheSameLicense.
        /// </summary>
        private void UpdateStatusOfLicensesFromDataDescriptorWithHardwareIdCheck(IDeviceLicensingInfo deviceLicensingInfo)
        {
            var assignedLicensesToDeviceId = new List<ILicense>();
            var assignedLicensesOnDevice = new List<ILicense>();

            var allLicenses = _licenseRepository.GetAllLicenseModels();

            foreach (var license in deviceLicensingInfo.Licenses)
            {
                _logger.DebugFormat("Searching license with key '{0}'...", _licenseFormatter.GetMaskedLicenseKey(license.LicenseKey));
                // Linear search per incoming license, so cost grows with incoming count times
                // stored count.
                var existingLicense = allLicenses.FirstOrDefault(lm => _licenseFormatter.IsTheSameLicenseKey(lm.LicenseKey, license.LicenseKey));
                if (existingLicense == null)
                {
                    _logger.Debug("License model not found for given license. Creating new license model...");
                    // The READY_FOR_UPLOAD status set during creation is overwritten at once by
                    // SetAssignedData, so new models are saved as ASSIGNED or
                    // NON_TRANSFERABLE_ASSIGNED.
                    existingLicense = InitNewLicenseModelWithData(deviceLicensingInfo, license);
                    assignedLicensesToDeviceId.Add(existingLicense);
                    continue;
                }

                _logger.DebugFormat("Existed license model status is '{0}', hardware Id is '{1}'", existingLicense.Status, existingLicense.HardwareId);
                // Every matched model is queued for update whatever its status, but only AVAILABLE
                // or READY_FOR_UPLOAD models are reassigned; others, such as BLACKLISTED, are
                // written back unchanged.
                assignedLicensesOnDevice.Add(existingLicense);
                if (existingLicense.Status == LicenseStatus.AVAILABLE || existingLicense.Status == LicenseStatus.READY_FOR_UPLOAD)
                {
                    SetAssignedData(deviceLicensingInfo, existingLicense);
                }
            }

            UpdateStatusOfLicensesFromDataDescriptorInternal(assignedLicensesToDeviceId, assignedLicensesOnDevice);
        }

        /// <summary>
        /// Empty lists are skipped, so the repository is not called when there is nothing to add or
        /// update.
        /// </summary>
        private void UpdateStatusOfLicensesFromDataDescriptorInternal(IReadOnlyCollection<ILicense> newLicenses, IReadOnlyCollection<ILicense> existingLicenses)
        {
            if (newLicenses.Any())
            {
                _logger.DebugFormat("Licenses '{0}' was not on DRM client licenses list. Adding it to licenses list.", newLicenses.Count);
                _licenseRepository.AddLicenses(newLicenses);
            }

            if (existingLicenses.Any())
            {
                _logger.DebugFormat("Start update '{0}' existing licenses...", existingLicenses.Count);
                _licenseRepository.UpdateLicenseStatus(existingLicenses, false);
            }
        }

        private void UpdateAssignedLicensesInternal(IDeviceLicensingInfo deviceLicensingInfo, StorageLocation storageLocation, IEnumerable<ILicense> licenses)
        {
            var allLicenses = _licenseRepository.GetAllLicenseModels();
            var assignedLicensesToDeviceId = new List<ILicense>();
            var assignedLicensesOnDevice = new List<ILicense>();

            foreach (var license in licenses)
            {
                _logger.DebugFormat("Searching license with key '{0}'...", _licenseFormatter.GetMaskedLicenseKey(license.LicenseKey));
                var existingLicense = allLicenses.FirstOrDefault(lm => lm.IsTheSameLicense(license.LicenseKey));

                if (existingLicense == null)
                {
                    _logger.Debug("No license found.");
                    existingLicense = InitNewLicenseModelWithData(deviceLicensingInfo, license);
                    assignedLicensesToDeviceId.Add(existingLicense);
                    continue;
                }

                // Any location other than Device, Unknown included, takes the memory card ID,
                // unlike GetHardwareId, which returns empty for Unknown.
                var hardwareId = storageLocation == StorageLocation.Device ? deviceLicensingInfo.DeviceHardwareId : deviceLicensingInfo.MemoryCardHardwareId;

                // An AVAILABLE model gets two track entries, AVAILABLE→READY_FOR_UPLOAD and
                // READY_FOR_UPLOAD→ASSIGNED; any other status gets only the second.
                if (existingLicense.Status == LicenseStatus.AVAILABLE)
                {
                    _logger.Debug("License has status soft hardware unsynchronized.");
                    _licenseStatusTracker.AddTrack(existingLicense.LicenseKey, existingLicense.CustomerName, LicenseStatus.AVAILABLE, LicenseStatus.READY_FOR_UPLOAD, hardwareId);
                }

                _logger.DebugFormat("Set license status to 'assigned'. Old license status was '{0}'", existingLicense.Status);
                _licenseStatusTracker.AddTrack(existingLicense.LicenseKey, existingLicense.CustomerName, LicenseStatus.READY_FOR_UPLOAD, LicenseStatus.ASSIGNED, hardwareId);

                // Status becomes ASSIGNED here even for non-transferable articles, unlike
                // SetAssignedData.
                existingLicense.HardwareId = hardwareId;
                existingLicense.MacAddress = deviceLicensingInfo.MacAddress;
                existingLicense.DeviceId = deviceLicensingInfo.DeviceId;
                existingLicense.Status = LicenseStatus.ASSIGNED;
                // Expiration is derived from the incoming license's article number, not the stored
                // model's.
                existingLicense.ExpirationDate = _licenseHelper.GetExpirationDate(license.ArticleNumber);

                assignedLicensesOnDevice.Add(existingLicense);
            }

            UpdateStatusOfLicensesFromDataDescriptorInternal(assignedLicensesToDeviceId, assignedLicensesOnDevice);
        }

        /// <summary>
        /// Produces a model already bound to the device's current hardware, ready for AddLicenses.
        /// </summary>
        private LicenseModel InitNewLicenseModelWithData(IDeviceLicensingInfo deviceLicensingInfo, ILicense license)
        {
            var licenseModel = _licenseModelCreator.FromLicenseKey(license.LicenseKey, license.CustomerName);
            licenseModel.Status = LicenseStatus.READY_FOR_UPLOAD;
            SetAssignedData(deviceLicensingInfo, licenseModel);

            return licenseModel;
        }

        /// <summary>
        /// True means the model is freed (status AVAILABLE or BLACKLISTED, binding cleared) and
        /// should be saved. This happens when its hardware ID is empty or equals the device or
        /// memory card ID. For example, stored "X" against device "A" and card "B" returns false,
        /// and the model stays untouched and unsaved.
        /// </summary>
        private bool CheckLicenseOnDevice(IDeviceLicensingInfo deviceLicensingInfo, ILicense deviceLicense, LicenseModel existingLicense)
        {
            _logger.DebugFormat("Compare license with key '{0}' with existing license...", _licenseFormatter.GetMaskedLicenseKey(deviceLicense.LicenseKey));
            if (existingLicense == null)
            {
                _logger.Debug("There is no existing license for it.");
                return false;
            }

            if (!string.IsNullOrEmpty(existingLicense.HardwareId) &&
                !existingLicense.HardwareId.Equals(deviceLicensingInfo.DeviceHardwareId, StringComparison.Ordinal)
                && !existingLicense.HardwareId.Equals(deviceLicensingInfo.MemoryCardHardwareId, StringComparison.Ordinal))
            {
                _logger.DebugFormat("License model has incorrect hardware Id: '{0}' (correct hardware Ids are: '{1}' or '{2}').", existingLicense.HardwareId, deviceLicensingInfo.DeviceHardwareId, deviceLicensingInfo.MemoryCardHardwareId);
                return false;
            }

            _logger.Debug("License model has been assigned to this DRM client before.");
            ClearAssignedData(existingLicense);

            return true;
        }

        /// <summary>
        /// Used for a license found on a known location but absent locally. It records
        /// SOFT_HARDWARE_UNSYNCHRONIZED→AVAILABLE and returns an unbound model whose status depends
        /// on the blacklist.
        /// </summary>
        private LicenseModel InitNewLicenseModel(string hardwareId, ILicense license)
        {
            _logger.Debug("No license found.");
            _licenseStatusTracker.AddTrack(license.LicenseKey, license.CustomerName, LicenseStatus.SOFT_HARDWARE_UNSYNCHRONIZED, LicenseStatus.AVAILABLE, hardwareId);

            var licenseModel = _licenseModelCreator.FromLicenseKey(license.LicenseKey, license.CustomerName);
            ClearAssignedData(licenseModel);

            return licenseModel;
        }

        /// <summary>
        /// An empty stored hardware ID counts as a match. An assigned model on the same hardware
        /// first records its status→SOFT_HARDWARE_UNSYNCHRONIZED. The
        /// SOFT_HARDWARE_UNSYNCHRONIZED→AVAILABLE entry is recorded even when the hardware differs.
        /// Only a match clears the model and returns true; for example, stored "X" against "A"
        /// returns false and is not saved.
        /// </summary>
        private bool CheckExistingLicenseOnDevice(string hardwareId, LicenseModel existingLicense)
        {
            var isHardwareMacTheSame = string.IsNullOrEmpty(existingLicense.HardwareId) || existingLicense.HardwareId.Equals(hardwareId, StringComparison.Ordinal);

            _logger.DebugFormat("Existing license: hardwareId '{0}', status '{1}'. License had status with hardwareId '{2}'", existingLicense.HardwareId, existingLicense.Status, hardwareId);

            if (isHardwareMacTheSame && (existingLicense.Status == LicenseStatus.ASSIGNED || existingLicense.Status == LicenseStatus.NON_TRANSFERABLE_ASSIGNED))
            {
                _logger.Debug("Saved license had assigned status, hardwareId is the same.");
                _licenseStatusTracker.AddTrack(existingLicense.LicenseKey, existingLicense.CustomerName, existingLicense.Status, LicenseStatus.SOFT_HARDWARE_UNSYNCHRONIZED, hardwareId);
            }

            _logger.Debug("Set license status to 'assigned'.");
            _licenseStatusTracker.AddTrack(existingLicense.LicenseKey, existingLicense.CustomerName, LicenseStatus.SOFT_HARDWARE_UNSYNCHRONIZED, LicenseStatus.AVAILABLE, hardwareId);

            if (!isHardwareMacTheSame)
            {
                return false;
            }

            ClearAssignedData(existingLicense);

            return true;
        }

        private void ClearAssignedData(ILicense license)
        {
            // A blocked key lands in BLACKLISTED rather than AVAILABLE; the binding fields are
            // cleared in both cases, with Guid.Empty as the unbound device ID.
            var newStatus = _licenseBlacklistManager.IsLicenseBlocked(license.LicenseKey) ? LicenseStatus.BLACKLISTED : LicenseStatus.AVAILABLE;
            license.Status = newStatus;
            license.HardwareId = string.Empty;
            license.MacAddress = string.Empty;
            license.DeviceId = Guid.Empty;
        }

        /// <summary>
        /// Binds to CurrentHardwareId rather than a location-specific ID; only transferable
        /// licenses get a tracker entry here.
        /// </summary>
        private void SetAssignedData(IDeviceLicensingInfo deviceLicensingInfo, ILicense license)
        {
            license.DeviceId = deviceLicensingInfo.DeviceId;
            license.HardwareId = deviceLicensingInfo.CurrentHardwareId;
            license.MacAddress = deviceLicensingInfo.MacAddress;

            if (license.ArticleInfo.Transferable)
            {
                _logger.Debug("License is transferable, assigning it...");
                license.Status = LicenseStatus.ASSIGNED;
                _licenseStatusTracker.AddTrack(license.LicenseKey, license.CustomerName, license.Status, LicenseStatus.ASSIGNED, deviceLicensingInfo.CurrentHardwareId);
            }
            else
            {
                _logger.Debug("License is not transferable, set it to not transferable status...");
                license.Status = LicenseStatus.NON_TRANSFERABLE_ASSIGNED;
            }

            // Expiration comes from the license's own article number, after the status branch.
            license.ExpirationDate = _licenseHelper.GetExpirationDate(license.ArticleNumber);
        }

        /// <summary>
        /// Collects matching keys first so the repository receives a single delete call, and none
        /// at all when no license qualifies.
        /// </summary>
        private async Task RemoveRuntimeEvaluationLicenses(IEnumerable<ILicense> licenses)
        {
            var runtimeEvaluationLicenses = new List<string>();
            foreach (var license in licenses)
            {
                if (_licenseHelper.IsRuntimeEvaluationExtensionLicense(license.ArticleNumber))
                {
                    _logger.DebugFormat("Runtime evaluation extension license '{0}' detected. Adding it to deletion list...", _licenseFormatter.GetMaskedLicenseKey(license.LicenseKey));
                    runtimeEvaluationLicenses.Add(license.LicenseKey);
                }
            }

            if (runtimeEvaluationLicenses.Any())
            {
                _logger.DebugFormat("Runtime evaluation extension license detected. Try to delete it from DRM client DB. Selected licenses to deletion count: '{0}'.", runtimeEvaluationLicenses.Count);
                // ConfigureAwait(false) keeps the continuation off the caller's synchronisation
                // context.
                await _licenseRepository.DeleteLicensesAsync(runtimeEvaluationLicenses, false, false).ConfigureAwait(false);
            }
        }

        private void UpdateRemovedOrNotOnDeviceLicensesInternal(IDeviceLicensingInfo deviceLicensingInfo, StorageLocation storageLocation, IEnumerable<ILicense> deviceLicenses, IReadOnlyCollection<LicenseModel> allLicenses)
        {
            var hardwareId = GetHardwareId(deviceLicensingInfo, storageLocation);
            var removedOrNotOnDeviceLicensesToAdd = new List<ILicense>();
            var removedOrNotOnDeviceLicenses = new List<ILicense>();
            
            foreach (var license in deviceLicenses)
            {
                _logger.DebugFormat("Searching license '{0}'...", _licenseFormatter.GetMaskedLicenseKey(license.LicenseKey));
                var existingLicense = allLicenses.FirstOrDefault(lm => lm.IsTheSameLicense(license.LicenseKey));

                // With an Unknown location, the stored hardware ID is checked against both device
                // and card IDs. Licenses without a model are skipped here rather than created,
                // because CheckLicenseOnDevice returns false for null.
                if (storageLocation == StorageLocation.Unknown)
                {
                    if (CheckLicenseOnDevice(deviceLicensingInfo, license, existingLicense))
                    {
                        removedOrNotOnDeviceLicenses.Add(existingLicense);
                    }
                }
                else if (existingLicense == null)
                {
                    // Only known locations create models for licenses missing locally, using the
                    // location's hardware ID.
                    removedOrNotOnDeviceLicensesToAdd.Add(InitNewLicenseModel(hardwareId, license));
                }
                else if (CheckExistingLicenseOnDevice(hardwareId, existingLicense))
                {
                    removedOrNotOnDeviceLicenses.Add(existingLicense);
                }
            }

            // New models are added before existing ones are updated, through the same helper the
            // other paths use.
            UpdateStatusOfLicensesFromDataDescriptorInternal(removedOrNotOnDeviceLicensesToAdd, removedOrNotOnDeviceLicenses);
        }
    }
}
