/*
 * Flags licenses queued for assignment to a device that are absent from the licenses held in the
 * local repository, so they can be dropped from the assignment or the device failed. Before each
 * run it reloads the full repository list into enteredLicenses. The base class then calls
 * GetNewAssignedLicensesConflict for each device, which compares every license to assign against
 * that list by key. For this type, no device-side licenses ever conflict.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using DaltaRen.Client.Contract.Integration.Device;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;

namespace DaltaRen.Client.Device.Synchronization.ConflictHandling
{
    /// <summary>
    /// Registered under the numeric value of LicenseNotExist, which matches ConflictType below.
    /// </summary>
    [DeviceSynchronizationConflictHandler((uint)LicenseAssignmentConflictType.LicenseNotExist)]
    internal sealed class NotEnteredLicenseAssignmentConflictHandler : LicenseAssignmentConflictHandlerBase
    {
        private readonly ILicenseRepositoryExtended licenseRepositoryExtended;
        private readonly ILicenseFormatter licenseFormatter;
        /// <summary>
        /// Snapshot of repository licenses, replaced on every HandleConflict run through
        /// BeforeHandleConflict; detection reads it, so it is empty before the first run.
        /// </summary>
        private readonly List<ILicense> enteredLicenses;

        [ImportingConstructor]
        public NotEnteredLicenseAssignmentConflictHandler(
            ILoggerFactory loggerFactory,
            ILicenseRepositoryExtended licenseRepositoryExtended,
            ILicenseFormatter licenseFormatter,
            ILicenseAssignmentConflictResolver assignmentConflictResolver)
            : base(loggerFactory.GetLogger(typeof(NotEnteredLicenseAssignmentConflictHandler)), assignmentConflictResolver)
        {
            this.licenseRepositoryExtended = licenseRepositoryExtended;
            this.licenseFormatter = licenseFormatter;
            this.enteredLicenses = new List<ILicense>();
        }

        protected override LicenseAssignmentConflictType ConflictType => LicenseAssignmentConflictType.LicenseNotExist;

        protected override void BeforeHandleConflict(IList<DeviceSynchronizationProcessInfo> deviceSynchronizationProcesses)
        {
            base.BeforeHandleConflict(deviceSynchronizationProcesses);
            // Cleared before reloading so that licenses from an earlier run do not linger.
            this.enteredLicenses.Clear();
            this.enteredLicenses.AddRange(this.licenseRepositoryExtended.GetAllLicenses());
        }

        protected override IEnumerable<ILicense> GetNewAssignedLicensesConflict(DeviceSynchronizationProcessInfo deviceSynchronization)
        {
            return this.HandleLicensesToAssignNotInList(deviceSynchronization, enteredLicenses);
        }

        protected override IEnumerable<ILicense> GetDeviceSideLicensesConflict(DeviceSynchronizationProcessInfo deviceSynchronization)
        {
            // A fresh empty list, because this conflict type concerns only licenses to assign.
            return new List<ILicense>();
        }

        private IList<ILicense> HandleLicensesToAssignNotInList(
            DeviceSynchronizationProcessInfo deviceSynchronization,
            IReadOnlyCollection<ILicense> originalList)
        {
            var notInList = FilterLicensesToAssignNotInList(deviceSynchronization, originalList);

            // The device's FailedReason is set as soon as any license is missing, before the
            // resolver is asked and before the base drops licenses already queued for removal.
            if (notInList.Any())
            {
                deviceSynchronization.FailedReason = Contract.Device.Synchronization.DeviceSynchronizationFailedReason.UnresolvedConflict;
            }

            return notInList;
        }

        /// <summary>
        /// For example, entered {K1, K2} and LicensesToAssign {K2, K3} returns {K3} and logs K3.
        /// Matching is by key through IsTheSameLicense, so a different license object with the same
        /// key counts as entered.
        /// </summary>
        private IList<ILicense> FilterLicensesToAssignNotInList(
            DeviceSynchronizationProcessInfo deviceSynchronization,
            IReadOnlyCollection<ILicense> originalList)
        {
            var notInList = new List<ILicense>();
            foreach (var licenseToAssign in deviceSynchronization.DeviceLicensesAdjustment.LicensesToAssign)
            {
                if (originalList.FirstOrDefault(license => license.IsTheSameLicense(licenseToAssign.LicenseKey)) != null)
                {
                    continue;
                }

                OutputNotEnteredLicense(deviceSynchronization, licenseToAssign);
                notInList.Add(licenseToAssign);
            }

            return notInList;
        }

        private void OutputNotEnteredLicense(
            DeviceSynchronizationProcessInfo deviceSynchronization,
            ILicense licenseToAssign)
        {
            // The key is masked before it reaches the debug log.
            var maskedLicenseKey = licenseFormatter.GetMaskedLicenseKey(licenseToAssign.LicenseKey);
            this.Logger.DebugFormat(
                "The License [{0}] was not entered and the assignment to the device [{1}] is canceled.",
                deviceSynchronization.DeviceId,
                maskedLicenseKey);
        }
    }
}
