/*
 * Turns per-device synchronization process records into one overall result, building one
 * per-device result for each record according to its failure state. The class is exported as a
 * shared part, so one instance serves every importer, and it keeps no state between calls. ToList
 * runs the mapping eagerly before the list is wrapped, so the input sequence is enumerated once,
 * during the call.
 */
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
            .Select(processInfo =>
            {
                // A successful record carries only the device id and the physical licensing info.
                if (!processInfo.IsSynchronizationFailed)
                {
                    return new DeviceSynchronizationResult(processInfo.DeviceId,
                        processInfo.PhysicalDeviceLicensingInfo);
                }

                // A communication failure passes null licensing info and keeps the exception along
                // with the reason.
                if (processInfo.FailedReason == DeviceSynchronizationFailedReason.DeviceCommunicationException)
                {
                    return new DeviceSynchronizationResult(processInfo.DeviceId,
                        null, processInfo.DeviceCommunicationException, processInfo.FailedReason);
                }

                if (processInfo.FailedReason == DeviceSynchronizationFailedReason.UnresolvedConflict)
                {
                    // Copies the conflicts into a new read-only list; Cast throws
                    // InvalidCastException on any element that is not an
                    // ILicenseAssignmentConflict.
                    IReadOnlyCollection<ILicenseAssignmentConflict> unresolvedConflicts =
                        processInfo.LicenseAssignmentConflicts.Cast<ILicenseAssignmentConflict>().ToList().AsReadOnly();
                    return new DeviceSynchronizationResult(processInfo.DeviceId,
                        processInfo.PhysicalDeviceLicensingInfo,
                        failedReason: processInfo.FailedReason, unresolvedConflicts: unresolvedConflicts);
                }

                // The three-argument constructor sets the reason itself, so only the extended
                // reason object is passed.
                if (processInfo.FailedReason == DeviceSynchronizationFailedReason.ExtendedFailedReason)
                {
                    return new DeviceSynchronizationResult(processInfo.DeviceId,
                        processInfo.PhysicalDeviceLicensingInfo,
                        processInfo.ExtendedFailedReason);
                }

                // Any other reason keeps just the reason and the licensing info, with no
                // exception, conflicts or extended reason attached.
                return new DeviceSynchronizationResult(processInfo.DeviceId,
                    processInfo.PhysicalDeviceLicensingInfo,
                    failedReason: processInfo.FailedReason);
            }).ToList().AsReadOnly());
    }
}
