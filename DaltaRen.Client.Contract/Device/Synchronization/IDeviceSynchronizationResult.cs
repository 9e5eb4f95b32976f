using System;
using System.Collections.Generic;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.Integration.Device;

namespace DaltaRen.Client.Contract.Device.Synchronization
{
    /// <summary>
    /// IDeviceSynchronizationResult
    /// </summary>
    public interface IDeviceSynchronizationResult
    {
        /// <summary>
        /// Gets the device identifier.
        /// </summary>
        /// <value>
        /// The device identifier.
        /// </value>
        Guid DeviceId { get; }

        /// <summary>
        /// Gets a value indicating whether the synchronization is successful.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is synchronization successful; otherwise, <c>false</c>.
        /// </value>
        bool IsSynchronizationSuccessful { get; }

        /// <summary>
        /// Gets the failed reason.
        /// </summary>
        /// <value>
        /// The failed reason, None if it is successful.
        /// </value>
        DeviceSynchronizationFailedReason FailedReason { get; }

        /// <summary>
        /// Gets the device communication exception.
        /// </summary>
        /// <value>
        /// The device communication exception, null if it is successful.
        /// </value>
        DeviceCommunicationException DeviceCommunicationException { get; }

        /// <summary>
        /// Gets the conflicts, if it is synchronization failed because of conflict.
        /// </summary>
        /// <value>
        /// The conflicts, null if it is successful.
        /// </value>
        IReadOnlyCollection<ILicenseAssignmentConflict> UnresolvedConflicts { get; }

        /// <summary>
        /// Gets the device licensing information.
        /// </summary>
        /// <value>
        /// The device licensing information.
        /// </value>
        IDeviceLicensingInfo DeviceLicensingInfo { get; }

        /// <summary>
        /// Gets the any other reason, you can check the value of this reason if the FailedReason is 0x7FFFFFFF - ExtendedFailedReason.
        /// </summary>
        /// <value>
        /// The extended failed reason. It is null if it is successful.
        /// </value>
        object ExtendedFailedReason { get; }
    }
}
