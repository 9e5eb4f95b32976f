using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using DaltaRen.Client.Contract.Device.Synchronization;

namespace DaltaRen.Client.Device.Synchronization.Results;

[PartCreationPolicy(CreationPolicy.Shared)]
[Export(typeof(ISynchronizationResultCreator))]
internal class SynchronizationResultCreator : ISynchronizationResultCreator
{
    public ISynchronizationResult FromSynchronizationProcessInfo(
        IEnumerable<DeviceSynchronizationProcessInfo> deviceSynchronizationProcessInfos)
    {
        return new SynchronizationResult(deviceSynchronizationProcessInfos
            .Select(physicalDevicelicenseInfo =>
            {
                if (!physicalDevicelicenseInfo.IsSynchronizationFailed)
                {
                    return new DeviceSynchronizationResult(physicalDevicelicenseInfo.DeviceId,
                        physicalDevicelicenseInfo.PhysicalDeviceLicensingInfo);
                }

                if (physicalDevicelicenseInfo.FailedReason == DeviceSynchronizationFailedReason.CommunicationFailure)
                {
                    return new DeviceSynchronizationResult(physicalDevicelicenseInfo.DeviceId,
                        null, physicalDevicelicenseInfo.DeviceCommunicationException, physicalDevicelicenseInfo.FailedReason);
                }

                if (physicalDevicelicenseInfo.FailedReason == DeviceSynchronizationFailedReason.LicenseAssignmentOverflow)
                {
                    IReadOnlyCollection<ILicenseAssignmentConflict> unresolvedConflicts =
                        physicalDevicelicenseInfo.LicenseAssignmentConflicts.Cast<ILicenseAssignmentConflict>().ToList().AsReadOnly();
                    return new DeviceSynchronizationResult(physicalDevicelicenseInfo.DeviceId,
                        physicalDevicelicenseInfo.PhysicalDeviceLicensingInfo,
                        failedReason: physicalDevicelicenseInfo.FailedReason, unresolvedConflicts: unresolvedConflicts);
                }

                if (physicalDevicelicenseInfo.FailedReason == (DeviceSynchronizationFailedReason)int.MaxValue)
                {
                    return new DeviceSynchronizationResult(physicalDevicelicenseInfo.DeviceId,
                        physicalDevicelicenseInfo.PhysicalDeviceLicensingInfo,
                        physicalDevicelicenseInfo.ExtendedFailedReason);
                }

                return new DeviceSynchronizationResult(physicalDevicelicenseInfo.DeviceId,
                    physicalDevicelicenseInfo.PhysicalDeviceLicensingInfo,
                    failedReason: physicalDevicelicenseInfo.FailedReason);
            }).ToList().AsReadOnly());
    }
}
