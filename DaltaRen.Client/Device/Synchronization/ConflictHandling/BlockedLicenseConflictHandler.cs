/*
 * Reports blacklisted licenses as license-blocked conflicts, both among licenses about to be
 * assigned to a device and among those already on it. Each check asks the blacklist manager by key
 * and writes an info log entry with a masked key for every blocked license. No state is kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.Integration.Device;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Contract.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;

namespace DaltaRen.Client.Device.Synchronization.ConflictHandling
{
    [DeviceSynchronizationConflictHandler(4)]
    internal class BlockedLicenseConflictHandler : LicenseAssignmentConflictHandlerBase
    {
        private readonly ILicenseBlacklistManager _licenseBlacklistManager;
        private readonly ILicenseFormatter _licenseFormatter;

        [ImportingConstructor]
        public BlockedLicenseConflictHandler(ILoggerFactory loggerFactory, ILicenseBlacklistManager licenseBlacklistManager,
            ILicenseAssignmentConflictResolver conflictResolver, ILicenseFormatter licenseFormatter) : base(
            loggerFactory.GetLogger(typeof(BlockedLicenseConflictHandler)), conflictResolver)
        {
            _licenseBlacklistManager = licenseBlacklistManager;
            _licenseFormatter = licenseFormatter;
        }

        protected override LicenseAssignmentConflictType ConflictType => LicenseAssignmentConflictType.LicenseBlocked;

        protected override IEnumerable<ILicense> GetNewAssignedLicensesConflict(DeviceSynchronizationProcessInfo deviceSynchronizationInfo)
        {
            // ToList runs the blacklist checks and their logging once, here; a lazy Where would
            // query and log again each time the result is enumerated.
            return deviceSynchronizationInfo.DeviceLicensesAdjustment.LicensesToAssign.Where(license => IsLicenseBlocked(deviceSynchronizationInfo.DeviceId, license.LicenseKey)).ToList();
        }

        protected override IEnumerable<ILicense> GetDeviceSideLicensesConflict(DeviceSynchronizationProcessInfo deviceSynchronizationInfo)
        {
            // The same pattern applies to the licenses the physical device reports, so a key in
            // both lists is checked and logged once for each list.
            return deviceSynchronizationInfo.PhysicalDeviceLicensingInfo.Licenses.Where(license => IsLicenseBlocked(deviceSynchronizationInfo.DeviceId, license.LicenseKey)).ToList();
        }

        /// <summary>
        /// Only the key is sent to the blacklist; the device id is used just for the log message.
        /// </summary>
        private bool IsLicenseBlocked(Guid deviceId, string licenseKey)
        {
            if (!_licenseBlacklistManager.IsLicenseBlocked(licenseKey))
            {
                return false;
            }

            LogBlockingLicenseWarning(deviceId, licenseKey);

            return true;
        }

        private void LogBlockingLicenseWarning(Guid deviceId, string licenseKey)
        {
            var maskedLicenseKey = _licenseFormatter.GetMaskedLicenseKey(licenseKey);
            Logger.InfoFormat("License with key '{0}' is on the blacklist and will be returned to the device '{1}'.", maskedLicenseKey, deviceId);
        }
    }
}
