/*
 * Releases a device's in-use license assignments. Release loads all known licenses once, then, for
 * each demand of the device, matches every InUse assignment to a repository license by key. Where
 * a match exists, the license's device binding is cleared and the change is recorded in the
 * caller's transaction. Each InUse assignment also yields an Unlocked entry in the result. Those
 * entries are then removed from the demand and its summary recalculated. The transaction belongs
 * to the caller; this class only adds tracks and updates to it.
 */
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Linq;

using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Shared.Infrastructure.License;
using LicenseStatus = DaltaRen.Client.Contract.LicenseManagement.LicenseStatus;
using DaltaRen.Contract.Logging;

namespace DaltaRen.Client.Device.Licensing.Workflows
{
    /// <summary>
    /// Provides functionality to release the license assignments of a device.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IReleaseWorkflow))]
    internal class ReleaseWorkflow : IReleaseWorkflow
    {
        #region Fields

        private readonly ILicenseRepositoryExtended licenseRepository;
        private readonly IDeviceLicensingCalculator deviceLicensingCalculator;
        private readonly ILicenseFormatter licenseFormatter;
        private readonly ILogger logger;

        #endregion

        # region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ReleaseWorkflow" /> class.
        /// </summary>
        [ImportingConstructor]
        public ReleaseWorkflow(
            ILicenseRepositoryExtended licenseRepository,
            IDeviceLicensingCalculator deviceLicensingCalculator,
            ILoggerFactory loggerFactory,
            ILicenseFormatter licenseFormatter)

        {
            this.licenseRepository = licenseRepository;
            this.deviceLicensingCalculator = deviceLicensingCalculator;
            this.licenseFormatter = licenseFormatter;
            logger = loggerFactory.GetLogger(typeof(ReleaseWorkflow));
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Releases a specific license assignment.
        /// </summary>
        /// <param name="deviceDemandInfo">Contains informations about the license demands.</param>
        /// <param name="transaction">The transaction tracking the license status changes.</param>
        /// <returns>Summary of the release process.</returns>
        public IDeviceLicenseUnassignResult Release(IDeviceLicenseDemandInfo deviceDemandInfo, AssignmentManagerTransaction transaction)
        {
            // Fetched once before the loops, so every assignment of every demand is matched
            // against the same list.
            var combinedLicenseList = licenseRepository.GetAllLicenses();
            var demandsResults = new List<IDemandLicenseUnassignResult>();

            foreach (var demand in deviceDemandInfo.LicenseDemands)
            {
                var licenseUnassignments = new List<ILicenseAssignment>();
                foreach (
                    var licenseAssignment in
                        demand.LicensesAssignments.Where(a => a.LicenseStatus == LicenseStatus.InUse))
                {
                    // Matching uses IsTheSameLicense on the assignment key, and only the first
                    // match is updated; with no match, no license is changed.
                    var license =
                        combinedLicenseList.FirstOrDefault(
                            l => l.IsTheSameLicense(licenseAssignment.LicenseKey));

                    if (license != null)
                    {
                        this.SetLicenseStatusToLock(license, transaction);
                    }

                    // Added even when no license matched, so the result lists every released InUse
                    // assignment; for example, three InUse assignments give three Unlocked
                    // entries.
                    licenseUnassignments.Add(new LicenseAssignment(licenseAssignment.LicenseKey, licenseAssignment.CustomerName, LicenseStatus.Unlocked));
                }

                // Runs after the loop, so the list is not changed while the filtered enumeration
                // above is still reading it.
                demand.LicensesAssignments.RemoveAll(a => a.LicenseStatus == LicenseStatus.InUse);

                // Recalculated after the removal, so the summary reflects the demand without its
                // released assignments.
                deviceLicensingCalculator.CalculateAssignmentSummary(demand);

                demandsResults.Add(new DemandLicenseUnassignResult(demand, licenseUnassignments, null));
            }

            return new DeviceLicenseUnassignResult(deviceDemandInfo, demandsResults);
        }
        #endregion        

        #region Private methods

        /// <summary>
        /// The track is added before the status is overwritten, so it records the previous status
        /// as the old value.
        /// </summary>
        private void SetLicenseStatusToLock(ILicense license, AssignmentManagerTransaction transaction)
        {
            // The key is masked before it reaches the log.
            var maskedKey = licenseFormatter.GetMaskedLicenseKey(license.LicenseKey);
            logger.Info($"Setting the license {maskedKey} for the device{license.DeviceId} status to lock.");
            transaction.AddTrack(license, license.Status, LicenseStatus.Unlocked, string.Empty);
            license.Status = LicenseStatus.Unlocked;
            // Clearing the hardware and device IDs detaches the license from the device.
            license.HardwareId = string.Empty;
            license.DeviceId = Guid.Empty;
            // Hands the license to the transaction only after all its fields are updated.
            transaction.UpdateLicensesStatus(new[] { license });
        }

        #endregion
    }
}
