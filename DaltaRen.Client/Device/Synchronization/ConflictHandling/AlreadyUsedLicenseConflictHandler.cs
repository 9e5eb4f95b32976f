/*
 * Finds licenses that the repository records as bound to other hardware, so they can be reported
 * as license-used conflicts. BeforeHandleConflict must run first: it keeps the whole batch of
 * synchronization infos and takes a snapshot of every license model from the repository into a
 * private list. Both conflict queries then test one device's licenses against that snapshot
 * through IsLicenseAlreadyUsedByHardware. That check also searches the batch for another
 * non-failed synchronization that removes the license. Each reported license gets an info log
 * entry with a masked key.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.Integration.Device;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Contract.Logging;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Shared.Infrastructure.License;

namespace DaltaRen.Client.Device.Synchronization.ConflictHandling
{
    [DeviceSynchronizationConflictHandler(3)]
    internal class AlreadyUsedLicenseConflictHandler : LicenseAssignmentConflictHandlerBase
    {
        private readonly ILicenseRepositoryExtended _licenseRepository;
        private readonly ILicenseFormatter _licenseFormatter;
        /// <summary>
        /// Snapshot of the repository's license models, refilled by BeforeHandleConflict; until
        /// then it is empty, so no license counts as used.
        /// </summary>
        private readonly List<ILicense> _internalLicenseList;
        /// <summary>
        /// The batch from the last BeforeHandleConflict call, searched for removals made by any
        /// device.
        /// </summary>
        private IList<DeviceSynchronizationProcessInfo> _deviceSynchronizationInfos;

        [ImportingConstructor]
        public AlreadyUsedLicenseConflictHandler(ILicenseRepositoryExtended licenseRepository, ILicenseFormatter licenseFormatter, ILoggerFactory loggerFactory, ILicenseAssignmentConflictResolver conflictResolver) : base(loggerFactory.GetLogger(typeof(AlreadyUsedLicenseConflictHandler)), conflictResolver)
        {
            _licenseRepository = licenseRepository;
            _licenseFormatter = licenseFormatter;
            _internalLicenseList = new List<ILicense>();
        }
        protected override LicenseAssignmentConflictType ConflictType => LicenseAssignmentConflictType.LicenseUsed;

        protected override IEnumerable<ILicense> GetNewAssignedLicensesConflict(DeviceSynchronizationProcessInfo deviceSynchronizationInfo)
        {
            var result = new List<ILicense>();

            // Each license about to be written to the device whose recorded hardware is foreign
            // becomes a conflict.
            foreach (var newAssignedLicense in deviceSynchronizationInfo.DeviceLicensesAdjustment.LicensesToAssign)
            {
                if (!IsLicenseAlreadyUsedByHardware(newAssignedLicense, deviceSynchronizationInfo.PhysicalDeviceLicensingInfo, out var newAssignedLicenseHardwareId))
                {
                    continue;
                }

                LogHardwareUsageWarning(newAssignedLicense, deviceSynchronizationInfo.PhysicalDeviceLicensingInfo, newAssignedLicenseHardwareId);
                result.Add(newAssignedLicense);
            }

            return result;
        }

        protected override IEnumerable<ILicense> GetDeviceSideLicensesConflict(DeviceSynchronizationProcessInfo deviceSynchronizationInfo)
        {
            var result = new List<ILicense>();

            foreach (var existingDeviceSideLicense in deviceSynchronizationInfo.PhysicalDeviceLicensingInfo.Licenses)
            {
                if (!IsLicenseAlreadyUsedByHardware(existingDeviceSideLicense, deviceSynchronizationInfo.PhysicalDeviceLicensingInfo, out var exitingSlaveHardwareId))
                {
                    continue;
                }

                // A license that this device's own adjustment removes is left out; unlike the
                // batch-wide check, this test ignores IsSynchronizationFailed.
                if (!deviceSynchronizationInfo.DeviceLicensesAdjustment.LicensesToRemove.Any(license => license.IsTheSameLicense(existingDeviceSideLicense.LicenseKey)))
                {
                    LogHardwareUsageWarning(existingDeviceSideLicense, deviceSynchronizationInfo.PhysicalDeviceLicensingInfo, exitingSlaveHardwareId);
                    result.Add(existingDeviceSideLicense);
                }
            }

            return result;
        }

        protected override void BeforeHandleConflict(IList<DeviceSynchronizationProcessInfo> deviceSynchronizationInfos)
        {
            _deviceSynchronizationInfos = deviceSynchronizationInfos;
            // Clearing before AddRange keeps license models from a previous batch out of the
            // snapshot; stale hardware bindings would otherwise produce false conflicts.
            _internalLicenseList.Clear();
            _internalLicenseList.AddRange(_licenseRepository.GetAllLicenseModels());
        }

        /// <summary>
        /// Returns true only when the snapshot holds a matching license whose hardware id is
        /// non-empty, matches neither the device nor its memory card, and is not removed elsewhere
        /// in the batch. Example: recorded id A, device B, card C, and no removal gives true with
        /// hardwareId A. If the card were A, the result is false and hardwareId stays empty.
        /// </summary>
        private bool IsLicenseAlreadyUsedByHardware(ILicense license, IDeviceLicensingInfo deviceLicensingInfo, out string hardwareId)
        {
            hardwareId = string.Empty;

            var usedLicense = _internalLicenseList.FirstOrDefault(x => x.IsTheSameLicense(license.LicenseKey));
            if (usedLicense == null)
            {
                return false;
            }

            var licenseHardwareId = usedLicense.HardwareId;
            if (licenseHardwareId == string.Empty)
            {
                return false;
            }

            if (licenseHardwareId == deviceLicensingInfo.DeviceHardwareId || licenseHardwareId == deviceLicensingInfo.MemoryCardHardwareId)
            {
                return false;
            }

            // Checked last, so the batch-wide search and its debug message happen only for a
            // foreign binding.
            if (IsHardwareUsageOverwrite(usedLicense))
            {
                Logger.Debug("The hardware usage of the license is overwite because one of the other devices, to be checked, will remove the license.");
                return false;
            }

            hardwareId = licenseHardwareId;

            return true;
        }

        private bool IsHardwareUsageOverwrite(ILicense license)
        {
            // Removals from failed synchronizations do not count. Any other info in the batch,
            // this device's own included, that removes a license with the same key makes the
            // binding overridable.
            return _deviceSynchronizationInfos
                .Where(x => !x.IsSynchronizationFailed)
                .Any(si => si.DeviceLicensesAdjustment.LicensesToRemove.Any(liceToRemove => liceToRemove.IsTheSameLicense(license.LicenseKey)));
        }


        private void LogHardwareUsageWarning(ILicense license, IDeviceLicensingInfo deviceLicensingInfo, string hardwareId)
        {
            var maskedLicenseKey = _licenseFormatter.GetMaskedLicenseKey(license.LicenseKey);
            // Null device or memory card ids print as <empty>, and the key is masked before it
            // reaches the log.
            var usedDeviceId = $"DeviceHardwareId: {deviceLicensingInfo.DeviceHardwareId ?? "<empty>"}, MemoryCardHardwareId: {deviceLicensingInfo.MemoryCardHardwareId ?? "<empty>"}";

            Logger.InfoFormat("License with key '{0}' was used by another device ({1}), but is now used by this one ({2}). The license will be returned to the other device.", maskedLicenseKey, usedDeviceId, hardwareId);
        }
    }
}
