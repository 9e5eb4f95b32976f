/*
 * Reconciles locally stored licenses with per-device license demand data, merging each pair of
 * statuses so that neither side moves backwards. SynchronizeAsync holds the track-file and
 * license-file locks while it reads every local license and walks each device, demand and
 * assignment through GetAssignedLicensesToUpdate. Each assignment whose key matches a local
 * license goes to TryGetLicenseToUpdate, which either resets a resettable Unassignable license to
 * Assignable or merges statuses through StatusSynchronizationMap. Assignment objects are changed
 * in place as a side effect in both directions. Local licenses are left untouched on the merge
 * path in RepositoryToProject. The changed licenses are written back in a single repository call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using JetBrains.Annotations;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Extensions;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Client.LicenseManagement.StatusTracking;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;
using LicenseStatus = DaltaRen.Client.Contract.LicenseManagement.LicenseStatus;

namespace DaltaRen.Client.Device.Licensing.Workflows
{
    /// <summary>
    /// With the Shared creation policy, MEF hands every importer of the interface the same instance
    /// within a container.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(ILicenseAssignmentStatusSynchronization))]
    internal class LicenseAssignmentStatusSynchronization : ILicenseAssignmentStatusSynchronization
    {
        /// <summary>
        /// Supplies the snapshot of local licenses and receives the batched status write at the end
        /// of SynchronizeAsync.
        /// </summary>
        private readonly ILicenseRepositoryExtended _licenseRepository;
        private readonly ILicenseFormatter _licenseFormatter;
        private readonly ILicenseStatusTrackManager _licenseStatusTrackManager;
        private readonly ILogger _logger;
        private readonly IDrmFileLocker _fileLocker;
        /// <summary>
        /// Decides, by article number, whether a license is time-limited, which changes how a
        /// merged Valid status is stored.
        /// </summary>
        private readonly ILicenseHelper _licenseHelper;

        [ImportingConstructor]
        public LicenseAssignmentStatusSynchronization(
            [CanBeNull] ILicenseRepositoryExtended licenseRepository,
            [NotNull] ILicenseFormatter licenseFormatter,
            [NotNull] ILoggerFactory loggerFactory,
            [NotNull] ILicenseStatusTrackManager licenseStatusTrackManager,
            [NotNull] IDrmFileLocker fileLocker,
            [NotNull] ILicenseHelper licenseHelper)
        {
            _licenseRepository = licenseRepository;
            _licenseFormatter = licenseFormatter;
            _logger = loggerFactory.GetLogger(typeof (LicenseAssignmentStatusSynchronization));
            _licenseStatusTrackManager = licenseStatusTrackManager;
            _fileLocker = fileLocker;
            _licenseHelper = licenseHelper;
        }

        /// <summary>
        /// Merge table keyed "local-assignment" giving the status both sides should end up with.
        /// Example: local Valid_Expired with assignment Assigned gives Assigned, while local
        /// Assigned with assignment Assignable stays Assigned. Unassignable appears only on the
        /// local side, and Valid_Expired on the assignment side has no entry. Pairs that are not
        /// listed fall back to the local status in GetLicenseStatusToSet.
        /// </summary>
        private static readonly Dictionary<string, LicenseStatus> StatusSynchronizationMap =
            new Dictionary<string, LicenseStatus>
            {
                {GetSyncKey(LicenseStatus.Unassignable, LicenseStatus.Assignable), LicenseStatus.Assignable},
                {GetSyncKey(LicenseStatus.Unassignable, LicenseStatus.Assigned), LicenseStatus.Assigned},
                {GetSyncKey(LicenseStatus.Unassignable, LicenseStatus.Valid_TimespanCountdownStarted), LicenseStatus.Valid_TimespanCountdownStarted},
                {GetSyncKey(LicenseStatus.Unassignable, LicenseStatus.Valid), LicenseStatus.Valid},
                {GetSyncKey(LicenseStatus.Assignable, LicenseStatus.Assignable), LicenseStatus.Assignable},
                {GetSyncKey(LicenseStatus.Assignable, LicenseStatus.Assigned), LicenseStatus.Assigned},
                {GetSyncKey(LicenseStatus.Assignable, LicenseStatus.Valid_TimespanCountdownStarted), LicenseStatus.Valid_TimespanCountdownStarted},
                {GetSyncKey(LicenseStatus.Assignable, LicenseStatus.Valid), LicenseStatus.Valid},
                {GetSyncKey(LicenseStatus.Assigned, LicenseStatus.Assignable), LicenseStatus.Assigned},
                {GetSyncKey(LicenseStatus.Assigned, LicenseStatus.Assigned), LicenseStatus.Assigned},
                {GetSyncKey(LicenseStatus.Assigned, LicenseStatus.Valid_TimespanCountdownStarted), LicenseStatus.Valid_TimespanCountdownStarted},
                {GetSyncKey(LicenseStatus.Assigned, LicenseStatus.Valid), LicenseStatus.Valid},
                {GetSyncKey(LicenseStatus.Valid_TimespanCountdownStarted, LicenseStatus.Assignable), LicenseStatus.Valid_TimespanCountdownStarted},
                {GetSyncKey(LicenseStatus.Valid_TimespanCountdownStarted, LicenseStatus.Assigned), LicenseStatus.Valid_TimespanCountdownStarted},
                {GetSyncKey(LicenseStatus.Valid_TimespanCountdownStarted, LicenseStatus.Valid_TimespanCountdownStarted), LicenseStatus.Valid_TimespanCountdownStarted},
                {GetSyncKey(LicenseStatus.Valid_TimespanCountdownStarted, LicenseStatus.Valid), LicenseStatus.Valid},
                {GetSyncKey(LicenseStatus.Valid_Expired, LicenseStatus.Assignable), LicenseStatus.Valid_Expired},
                {GetSyncKey(LicenseStatus.Valid_Expired, LicenseStatus.Assigned), LicenseStatus.Assigned},
                {GetSyncKey(LicenseStatus.Valid_Expired, LicenseStatus.Valid_TimespanCountdownStarted), LicenseStatus.Valid_TimespanCountdownStarted},
                {GetSyncKey(LicenseStatus.Valid_Expired, LicenseStatus.Valid), LicenseStatus.Valid},
                {GetSyncKey(LicenseStatus.Valid, LicenseStatus.Assignable), LicenseStatus.Valid},
                {GetSyncKey(LicenseStatus.Valid, LicenseStatus.Assigned), LicenseStatus.Assigned},
                {GetSyncKey(LicenseStatus.Valid, LicenseStatus.Valid_TimespanCountdownStarted), LicenseStatus.Valid_TimespanCountdownStarted},
                {GetSyncKey(LicenseStatus.Valid, LicenseStatus.Valid), LicenseStatus.Valid}
            };

        /// <summary>
        /// Returns false when no local license needs writing. Otherwise it returns true only if at
        /// least one of the written licenses was reset from Unassignable to Assignable.
        /// </summary>
        public async Task<bool> SynchronizeAsync([NotNull] IEnumerable<IDeviceLicenseDemandInfo> licenseDemandInfos,
            StatusSynchronizationDirection direction)
        {
            // The track file is locked before the license file and both stay held through read,
            // merge and write. This covers the status track that a reset adds during enumeration.
            using (await _fileLocker.LockLicenseTrackFileAsync().ConfigureAwait(false))
            {
                using (await _fileLocker.LockLicenseFileAsync().ConfigureAwait(false))
                {
                    _logger.Info("Trying to update local licenses based on demand info.");

                    var localLicenses = _licenseRepository.GetAllLicenses();
                    // ToList runs the lazy iterator exactly once. Its mutations and AddTrack calls
                    // must not repeat, and Any and Select below would each enumerate it again
                    // otherwise.
                    var assignedLicensesToUpdate =
                        GetAssignedLicensesToUpdate(licenseDemandInfos, localLicenses, direction).ToList();
                    if (!assignedLicensesToUpdate.Any())
                    {
                        return false;
                    }
                    await _licenseRepository.UpdateLicenseStatusAsync(
                            assignedLicensesToUpdate.Select(a => a.Item1), false)
                        .ConfigureAwait(false);
                    _logger.Info("All licenses has been updated successfully.");
                    // Item2 is true only for tuples produced by the reset path in
                    // TryGetLicenseToUpdate.
                    return assignedLicensesToUpdate.Any(a => a.Item2);
                }
            }
        }

        /// <summary>
        /// Uses the enum member names, so Valid and Assigned become "Valid-Assigned".
        /// GetLicenseStatusToSet builds its lookup keys in the same format.
        /// </summary>
        private static string GetSyncKey(LicenseStatus licenseStatus, LicenseStatus licenseAssignmentStatus)
        {
            return $"{licenseStatus}-{licenseAssignmentStatus}";
        }

        /// <summary>
        /// Only an Unassignable license that still has its CanReset flag set qualifies.
        /// MarkLicenseAsResettable clears that flag, so a reset happens at most once.
        /// </summary>
        private static bool CanBeAutoResetted(ILicense license)
        {
            return license.CanReset && license.Status == LicenseStatus.Unassignable;
        }

        /// <summary>
        /// Lazy iterator over every assignment of every demand of every device. If several
        /// assignments carry the same key, one local license can be yielded more than once.
        /// </summary>
        private IEnumerable<Tuple<ILicense, bool>> GetAssignedLicensesToUpdate(
            IEnumerable<IDeviceLicenseDemandInfo> licenseDemandInfos, 
            IReadOnlyCollection<ILicense> localLicenses,
            StatusSynchronizationDirection direction)
        {
            foreach (var licenseDemandInfo in licenseDemandInfos)
            {
                _logger.TraceFormat("Trying to adjust assignment status for device: {0}", licenseDemandInfo.DeviceId);
                foreach (var licenseDemand in licenseDemandInfo.LicenseDemands)
                {
                    _logger.TraceFormat("Trying to adjust assignment status for articleNumber: {0}",
                        licenseDemand.RequiredArticleNumber);
                    foreach (var licenseAssignment in licenseDemand.LicensesAssignments)
                    {
                        _logger.DebugFormat("Trying to find license locally: {0} for customer: {1}",
                            _licenseFormatter.GetMaskedLicenseKey(licenseAssignment.LicenseKey),
                            licenseAssignment.CustomerName);
                        // The first local license for which IsTheSameLicense accepts the
                        // assignment key is used. Assignments with no local match are skipped
                        // without any change.
                        var licenseToCheck =
                            localLicenses.FirstOrDefault(a => a.IsTheSameLicense(licenseAssignment.LicenseKey));
                        if (licenseToCheck == null) continue;

                        var tuple = TryGetLicenseToUpdate(licenseToCheck, licenseAssignment, licenseDemandInfo, direction);
                        if (tuple == null) continue;

                        yield return tuple;
                    }
                }
            }
        }

        /// <summary>
        /// Returns (license, true) after a reset and (license, false) after a merge that changed
        /// the license. It returns null when nothing needs writing.
        /// </summary>
        private Tuple<ILicense, bool> TryGetLicenseToUpdate(ILicense licenseToCheck,
            ILicenseAssignment licenseAssignment,
            IDeviceLicenseDemandInfo licenseDemandInfo, StatusSynchronizationDirection direction)
        {
            // The reset check runs before the hardware comparison, so a resettable Unassignable
            // license is taken over by this device even if it is bound to other hardware.
            if (TryMarkAsAssignable(licenseToCheck, licenseAssignment, licenseDemandInfo))
            {
                return new Tuple<ILicense, bool>(licenseToCheck, true);
            }
            
            _logger.DebugFormat("Local license HardwareId: {0}, device to check for HardwareId: {1}",
                licenseToCheck.HardwareId, licenseDemandInfo.HardwareId);
            // An empty HardwareId means the license is not yet bound to a device, so the merge
            // goes ahead just as it does for the same hardware.
            if (string.IsNullOrEmpty(licenseToCheck.HardwareId) ||
                licenseToCheck.HardwareId == licenseDemandInfo.HardwareId)
            {
                if (!TryMarkAsAssigned(licenseToCheck, licenseAssignment, licenseDemandInfo, direction))
                {
                    return null;
                }
                return new Tuple<ILicense, bool>(licenseToCheck, false);
            }

            _logger.Debug("License has been assigned for different device. Skipping.");
            // The license belongs to another device, so the assignment is flagged invalid on the
            // demand side and the local license is left as is.
            licenseAssignment.IsValid = false;
            return null;
        }

        /// <summary>
        /// Returns true only when at least one of status, DeviceId, HardwareId or MacAddress on the
        /// local license actually changed.
        /// </summary>
        private bool TryMarkAsAssigned(ILicense license, ILicenseAssignment licenseAssignment,
            IDeviceLicenseDemandInfo licenseDemandInfo, StatusSynchronizationDirection direction)
        {
            var equalsToSetAssigned = false;
            var licenseStatusToSet = GetLicenseStatusToSet(license.Status, licenseAssignment.LicenseStatus);
            // For time-limited articles, a merged Valid is stored as
            // Valid_TimespanCountdownStarted on both the assignment and the license.
            if (_licenseHelper.IsTimeLimitedLicense(license.ArticleNumber))
            {
                if (licenseStatusToSet == LicenseStatus.Valid)
                {
                    licenseStatusToSet = LicenseStatus.Valid_TimespanCountdownStarted;
                }
            }
            // The assignment takes the merged status and the local expiration date before the
            // direction check, so the demand side is updated in both directions.
            licenseAssignment.ExpirationDate = license.ExpirationDate;
            licenseAssignment.LicenseStatus = licenseStatusToSet;
            // In this direction the local license stays unchanged and is not returned for writing.
            if (direction == StatusSynchronizationDirection.RepositoryToProject)
            {
                return false;
            }
            // The non-short-circuiting |= makes all four updates run even after an earlier one
            // already reported a change.
            equalsToSetAssigned |= license.TryUpdateIfNotEqual(a => a.Status, licenseStatusToSet);
            equalsToSetAssigned |= license.TryUpdateIfNotEqual(a => a.DeviceId, licenseDemandInfo.DeviceId);
            equalsToSetAssigned |= license.TryUpdateIfNotEqual(a => a.HardwareId, licenseDemandInfo.HardwareId);
            equalsToSetAssigned |= license.TryUpdateIfNotEqual(a => a.MacAddress, licenseDemandInfo.MacAddress);
            return equalsToSetAssigned;
        }

        private LicenseStatus GetLicenseStatusToSet(LicenseStatus localLicenseStatus,
            LicenseStatus assignmentLicenseStatus)
        {
            // Looks up the local and assignment pair in StatusSynchronizationMap. For a pair that
            // is not listed, the local status is kept unchanged.
            _logger.DebugFormat("Trying to merge states. Local: {0}; Assignment: {1}", localLicenseStatus,
                assignmentLicenseStatus);
            // Must produce exactly the format of GetSyncKey, or every lookup would miss and fall
            // back to the local status.
            var synchKey = string.Format("{0}-{1}", localLicenseStatus, assignmentLicenseStatus);
            if (StatusSynchronizationMap.ContainsKey(synchKey))
            {
                var licenseStatus = StatusSynchronizationMap[synchKey];
                _logger.DebugFormat("License status found and it's going to be set to: '{0}'.", licenseStatus);
                return licenseStatus;
            }

            _logger.Debug("General status computation failed, setting status obtained from device info.");
            return localLicenseStatus;
        }

        /// <summary>
        /// Returns false when the assignment is already Assignable or the local license is not
        /// auto-resettable. Otherwise it moves both sides to Assignable.
        /// </summary>
        private bool TryMarkAsAssignable(ILicense license, ILicenseAssignment licenseAssignment,
            IDeviceLicenseDemandInfo licenseDemandInfo)
        {
            if (licenseAssignment.LicenseStatus == LicenseStatus.Assignable)
            {
                return false;
            }
            if (!CanBeAutoResetted(license))
            {
                return false;
            }
            licenseAssignment.LicenseStatus = LicenseStatus.Assignable;
            MarkLicenseAsResettable(license, licenseDemandInfo);
            return true;
        }

        /// <summary>
        /// Rebinds the license to the requesting device as Assignable and records the
        /// Unassignable-to-Assignable transition.
        /// </summary>
        private void MarkLicenseAsResettable(ILicense license, IDeviceLicenseDemandInfo licenseDemandInfo)
        {
            license.CanReset = false;
            // The track captures the previous HardwareId because it runs before the assignment
            // below overwrites it, so this call must stay ahead of those lines.
            _licenseStatusTrackManager.AddTrack(license.LicenseKey, license.CustomerName, LicenseStatus.Unassignable,
                LicenseStatus.Assignable, license.HardwareId);
            license.Status = LicenseStatus.Assignable;
            license.DeviceId = licenseDemandInfo.DeviceId;
            license.MacAddress = licenseDemandInfo.MacAddress;
            license.HardwareId = licenseDemandInfo.HardwareId;
        }
    }
}
