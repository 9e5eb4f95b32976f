using System;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.Integration.Device;

namespace DaltaRen.Client.Contract.Device.Synchronization
{
    /// <summary>
    /// IDeviceSynchronizationProcessInfo represnets the simple synchronization process info,
    /// in the process you will get the device's licensing information from device and it's license demand so you can operate singal device licensing if you want by cancel,
    /// or you can also show the basic device license information to users.
    /// </summary>
    public interface IDeviceSynchronizationProcessInfo
    {
        /// <summary>
        /// Gets the device identifier.
        /// </summary>
        /// <value>
        /// The device identifier.
        /// </value>
        Guid DeviceId { get; }

        /// <summary>
        /// Gets the device license assignments.
        /// </summary>
        /// <value>
        /// The device license assignments.
        /// </value>
        IDeviceLicensesAdjustment DeviceLicensesAdjustment { get; }
        
        /// <summary>
        /// Gets the physical device licensing information.
        /// </summary>
        /// <value>
        /// The device licensing information.
        /// </value>
        IDeviceLicensingInfo PhysicalDeviceLicensingInfo { get; }

        /// <summary>
        /// Gets or sets the device communication exception.
        /// </summary>
        /// <value>
        /// The device communication exception.
        /// </value>
        DeviceCommunicationException DeviceCommunicationException { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is synchronization failed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is synchronization failed; otherwise, <c>false</c>.
        /// </value>
        bool IsSynchronizationFailed { get; }

        /// <summary>
        /// Gets the failed reason for synchronization.
        /// </summary>
        /// <value>
        /// The failed reason.
        /// </value>
        DeviceSynchronizationFailedReason FailedReason { get; }

        /// <summary>
        /// Gets or sets the extended failed reason, if the FailedReason is not listed, will be 'ExtendedFailedReason = 0x7FFFFFFF'.
        /// </summary>
        /// <value>
        /// The extended failed reason.
        /// </value>
        object ExtendedFailedReason { get; set; }
    }
}
