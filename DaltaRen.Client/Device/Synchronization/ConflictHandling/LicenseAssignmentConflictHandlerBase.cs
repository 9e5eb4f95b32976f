/*
 * Detects and resolves one kind of license assignment conflict across a batch of device
 * synchronizations. HandleConflict drives the steps in a fixed order. First the
 * BeforeHandleConflict hook prepares data. Then RefreshConflictResult asks the subclass's two
 * detection methods for conflicting licenses on each device that has not failed, and records a
 * conflict on that device. All recorded conflicts of this type go to the resolver together, and
 * unless it aborts, ResolveConflictAdjustments applies each device's decision to its license
 * adjustment. Subclasses supply the conflict type and the two license sets, and the shared state
 * is each device's LicenseAssignmentConflicts list and DeviceLicensesAdjustment.
 */
using System.Collections.Generic;
using System.Linq;
using DaltaRen.Client.Contract.Integration.Device;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Extensions;
using DaltaRen.Contract.Logging;

namespace DaltaRen.Client.Device.Synchronization.ConflictHandling
{
    internal abstract class LicenseAssignmentConflictHandlerBase : IDeviceSynchronizationConflictHandler
    {
        /// <summary>
        /// Protected so that subclasses log through the same logger the base class uses.
        /// </summary>
        protected readonly ILogger Logger;
        private readonly ILicenseAssignmentConflictResolver assignmentConflictResolver;

        /// <summary>
        /// Selects which conflicts this handler creates, gathers and resolves; conflicts of other
        /// types in a device's list are left untouched.
        /// </summary>
        protected abstract LicenseAssignmentConflictType ConflictType { get; }

        /// <summary>
        /// Licenses queued for assignment that conflict; the base drops any already queued for
        /// removal, and if the conflict is resolved it removes the rest from LicensesToAssign.
        /// </summary>
        protected abstract IEnumerable<ILicense> GetNewAssignedLicensesConflict(DeviceSynchronizationProcessInfo deviceSynchronization);
        /// <summary>
        /// Licenses already on the device that conflict; if the conflict is resolved, those not
        /// already queued for removal are added to LicensesToRemove.
        /// </summary>
        protected abstract IEnumerable<ILicense> GetDeviceSideLicensesConflict(DeviceSynchronizationProcessInfo deviceSynchronization);

        protected LicenseAssignmentConflictHandlerBase(ILogger logger, ILicenseAssignmentConflictResolver assignmentConflictResolver)
        {
            this.Logger = logger;
            this.assignmentConflictResolver = assignmentConflictResolver;
        }

        /// <summary>
        /// Returns false only when the resolver answers Abort, leaving adjustments unchanged;
        /// returns true when no conflict of this type exists or after the decisions are applied.
        /// BeforeHandleConflict must run before RefreshConflictResult because subclasses load the
        /// data that detection depends on there.
        /// </summary>
        public bool HandleConflict(IList<DeviceSynchronizationProcessInfo> deviceSynchronizationProcesses)
        {
            Logger.DebugFormat("Start the handling of the license assignment conflict with the type [{0}]", ConflictType);
            BeforeHandleConflict(deviceSynchronizationProcesses);
            // Failed synchronizations get no new conflicts, but conflicts already in their lists
            // are still gathered below.
            RefreshConflictResult(deviceSynchronizationProcesses.Where(deviceSynchronization => !deviceSynchronization.IsSynchronizationFailed));
            var conflicts = GetLicenseAssignmentConflicts(deviceSynchronizationProcesses);

            if (conflicts.Any())
            {
                var licenseAssignmentConflictResolveResult = this.ResolveAssignmentConflicts(conflicts);
                if (licenseAssignmentConflictResolveResult == LicenseAssignmentConflictResolveResult.Abort)
                {
                    Logger.InfoFormat("The license assignment conflict handling has been canceled.");
                    return false;
                }
            }
            else
            {
                Logger.DebugFormat("Can not find the license assignment conflict with the type [{0}]", ConflictType);
                return true;
            }

            ResolveConflictAdjustments(deviceSynchronizationProcesses);
            Logger.DebugFormat("The handling of the license assignment conflict with the type [{0}] has been completed.", ConflictType);

            return true;
        }

        protected virtual void BeforeHandleConflict(IList<DeviceSynchronizationProcessInfo> deviceSynchronizationProcesses) { }

        /// <summary>
        /// Applies an accepted conflict. For example, LicensesToAssign {A, B} with conflict
        /// to-assign {B} and device-side {C} gives LicensesToAssign {A} and adds C to
        /// LicensesToRemove; the conflict is then taken off the device's list so it is not applied
        /// again.
        /// </summary>
        private static void ResolveConflictAssignment(DeviceSynchronizationProcessInfo deviceSynchronization, LicenseAssignmentConflict licenseAssignmentConflict)
        {
            foreach (var license in licenseAssignmentConflict.LicenseToAssignConflictLicenses)
            {
                deviceSynchronization.DeviceLicensesAdjustment.LicensesToAssign
                    .RemoveLicense(license);
            }

            foreach (var license in licenseAssignmentConflict.DeviceSideConflictLicenses)
            {
                deviceSynchronization.DeviceLicensesAdjustment.LicensesToRemove.Add(license);
            }

            deviceSynchronization.LicenseAssignmentConflicts.Remove(licenseAssignmentConflict);
        }

        /// <summary>
        /// Matches by license key through IsTheSameLicense rather than by object identity.
        /// </summary>
        private static bool IsLicenseToRemove(ILicense license, DeviceSynchronizationProcessInfo info)
        {
            return info.DeviceLicensesAdjustment.LicensesToRemove.Any(toRemove => toRemove.IsTheSameLicense(license.LicenseKey));
        }

        private void RefreshConflictResult(IEnumerable<DeviceSynchronizationProcessInfo> deviceSynchronizationProcesses)
        {
            foreach (var deviceSynchronization in deviceSynchronizationProcesses)
            {
                var conflictLicensesToAssign = GetNewAssignedLicensesConflict(deviceSynchronization)
                    .Where(license => !IsLicenseToRemove(license, deviceSynchronization)).ToList();
                var deviceSideConflictLicenses = GetDeviceSideLicensesConflict(deviceSynchronization)
                    .Where(license => !IsLicenseToRemove(license, deviceSynchronization)).ToList();

                // A device with nothing left to report gets no conflict entry, so it is neither
                // shown to the resolver nor failed later.
                if (!conflictLicensesToAssign.Any() && !deviceSideConflictLicenses.Any())
                {
                    continue;
                }

                var conflict = new LicenseAssignmentConflict(
                    deviceSynchronization.DeviceId,
                    ConflictType,
                    deviceSideConflictLicenses,
                    conflictLicensesToAssign);
                // Appended to the device's list; ResolveConflictAdjustments later reads the first
                // conflict of this type from it.
                deviceSynchronization.LicenseAssignmentConflicts.Add(conflict);
            }
        }

        /// <summary>
        /// Collects, across all devices including failed ones, the conflicts of this type whose
        /// ConflictLicenseKeys is non-empty; an empty result makes HandleConflict skip the
        /// resolver.
        /// </summary>
        private IList<LicenseAssignmentConflict> GetLicenseAssignmentConflicts(IList<DeviceSynchronizationProcessInfo> deviceSynchronizationProcesses)
        {
            return deviceSynchronizationProcesses
                .SelectMany(deviceSynchronization => deviceSynchronization.LicenseAssignmentConflicts)
                .Where(licenseAssignmentConflict =>
                {
                    if (licenseAssignmentConflict.ConflictType == this.ConflictType)
                    {
                        return licenseAssignmentConflict.ConflictLicenseKeys.Any();
                    }

                    return false;
                }).ToList();
        }

        /// <summary>
        /// Only the first conflict of this type on each device is acted on. A conflict the resolver
        /// marked with ResolveConflict is applied; otherwise the device is failed with
        /// UnresolvedConflict.
        /// </summary>
        private void ResolveConflictAdjustments(IList<DeviceSynchronizationProcessInfo> deviceSynchronizationProcesses)
        {
            foreach (var deviceSynchronizationProcessInfo in deviceSynchronizationProcesses)
            {
                var licenseAssignmentConflict = deviceSynchronizationProcessInfo.LicenseAssignmentConflicts
                    .FirstOrDefault(IsConflictOfCurrentType);
                if (licenseAssignmentConflict == null) continue;

                Logger.DebugFormat(
                    "The Device [{0}] has license assignment conflict [{1}] to resolve.",
                    deviceSynchronizationProcessInfo.PhysicalDeviceLicensingInfo.DeviceId,
                    licenseAssignmentConflict.ResolveConflict);

                if (licenseAssignmentConflict.ResolveConflict)
                {
                    ResolveConflictAssignment(deviceSynchronizationProcessInfo, licenseAssignmentConflict);
                }
                else
                {
                    deviceSynchronizationProcessInfo.FailedReason = Contract.Device.Synchronization.DeviceSynchronizationFailedReason.UnresolvedConflict;
                }
            }
        }

        /// <summary>
        /// The conflicts are copied into a read-only snapshot before the resolver sees them.
        /// </summary>
        private LicenseAssignmentConflictResolveResult ResolveAssignmentConflicts(IEnumerable<ILicenseAssignmentConflictResolveInfo> assignmentConflicts)
        {
            return this.assignmentConflictResolver.Resolve(assignmentConflicts.ToList().AsReadOnly());
        }

        private bool IsConflictOfCurrentType(LicenseAssignmentConflict licenseAssignmentConflict)
        {
            return licenseAssignmentConflict.ConflictType == this.ConflictType;
        }
    }
}
