/*
 * Holds the outcome of synchronizing one device: its id, its licensing info, and either success or
 * a failure reason with the details for that reason. Success is worked out only from the failure
 * reason, and every other field is passed through unchanged. The three-argument constructor chains
 * to the five-argument one and then sets the extended reason, which the chained constructor leaves
 * null.
 */
using System;
using System.Collections.Generic;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.Device.Synchronization;
using DaltaRen.Client.Contract.Integration.Device;

namespace DaltaRen.Client.Device.Synchronization.Results;

internal class DeviceSynchronizationResult : IDeviceSynchronizationResult
{
    private readonly Guid _deviceId;
    private readonly DeviceSynchronizationFailedReason _failedReason;
    private readonly DeviceCommunicationException _deviceCommunicationException;
    private readonly IReadOnlyCollection<ILicenseAssignmentConflict> _unresolvedConflicts;
    private readonly IDeviceLicensingInfo _deviceLicensingInfo;
    private readonly object _extendedFailedReason;

    /// <summary>
    /// Chains with no communication exception and no conflicts, and fixes the reason to
    /// ExtendedFailedReason, so IsSynchronizationSuccessful is false for any result built this way.
    /// </summary>
    public DeviceSynchronizationResult(Guid deviceId, IDeviceLicensingInfo deviceLicensingInfo,
        object extendedFailedReason)
        : this(deviceId, deviceLicensingInfo, null, DeviceSynchronizationFailedReason.ExtendedFailedReason, null)
    {
        _extendedFailedReason = extendedFailedReason;
    }

    /// <summary>
    /// Called with only the id and licensing info, all defaults apply and the result reads as
    /// successful; null arguments are stored as given, not replaced.
    /// </summary>
    public DeviceSynchronizationResult(Guid deviceId, IDeviceLicensingInfo deviceLicensingInfo,
        DeviceCommunicationException deviceCommunicationException = null,
        DeviceSynchronizationFailedReason failedReason = DeviceSynchronizationFailedReason.None,
        IReadOnlyCollection<ILicenseAssignmentConflict> unresolvedConflicts = null)
    {
        _deviceId = deviceId;
        _deviceLicensingInfo = deviceLicensingInfo;
        _deviceCommunicationException = deviceCommunicationException;
        _failedReason = failedReason;
        _unresolvedConflicts = unresolvedConflicts;
    }

    public Guid DeviceId => _deviceId;

    /// <summary>
    /// Only None counts as success, so a failure reason with no exception or conflicts attached
    /// still reports failure.
    /// </summary>
    public bool IsSynchronizationSuccessful => FailedReason == DeviceSynchronizationFailedReason.None;
    public DeviceSynchronizationFailedReason FailedReason => _failedReason;
    public DeviceCommunicationException DeviceCommunicationException => _deviceCommunicationException;
    public IReadOnlyCollection<ILicenseAssignmentConflict> UnresolvedConflicts => _unresolvedConflicts;
    public IDeviceLicensingInfo DeviceLicensingInfo => _deviceLicensingInfo;

    /// <summary>
    /// Null unless the three-argument constructor built this result.
    /// </summary>
    public object ExtendedFailedReason => _extendedFailedReason;
}
