using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.Device.Licensing;

namespace DaltaRen.Client.Contract.Device.Synchronization
{
    /// <summary>
    /// The type of failed.
    /// </summary>
    public enum DeviceSynchronizationFailedReason
    {
        /// <summary>
        /// If do not failed, it is None - 0
        /// </summary>
        None = 0,

        /// <summary>
        /// Unable to communicate with device(USB or Ethernet) - 1
        /// </summary>
        DeviceCommunicationException = 1,

        /// <summary>
        /// Failed because of unresolved conflicts
        /// </summary>
        UnresolvedConflict = 2,

        /// <summary>
        /// Failed because the device contain not-transferable licenses.
        /// </summary>
        LicenseNotTransferable = 3,

        /// <summary>
        /// Failed because exceed maximum licensecount(on-board) exception.
        /// </summary>
        ExceedMaximumLicenseCount = 4,

        /// <summary>
        /// User tried to write to an unavailabe storage location.
        /// </summary>
        StorageNotAvailable = 5,

        /// <summary>
        /// Reading license error.
        /// </summary>
        LicenseReadingError = 6,

        /// <summary>
        /// Any other reason. Check ExtendedFailedReason - will be an Int32.MaxValue
        /// </summary>
        ExtendedFailedReason = Int32.MaxValue,
    }

    /// <summary>
    /// IDeviceSynchronization - interface for reading and writing license information of a device
    /// </summary>
    public interface IDeviceSynchronization
    {
        /// <summary>
        /// Occurs when device info is read from device, you can cancel the synchronization process for the device by setting the property Cancel to true.
        /// </summary>
        event EventHandler<DeviceSynchronizationProcessEventArgs> DeviceInfoUploaded;

        /// <summary>
        /// Occurs when device synchronization is completed for the devices.
        /// </summary>
        event EventHandler DeviceSynchronizationCompleted;

        /// <summary>
        /// Performs device synchronization between license changes and the devices.
        /// </summary>
        /// <param name="licensesAssignments">The license changes.</param>
        /// <param name="retrySettings">The retry settings if a device communication exception is occured.</param>
        /// <returns>The synchronization result.</returns>
        Task<ISynchronizationResult> SynchronizeAsync(
            IEnumerable<IDeviceLicensesAdjustment> licensesAssignments, RetrySettings retrySettings = null);
    }
}
