using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Device.Synchronization
{
    /// <summary>
    /// Availability is judged per device, so that device's licensing info must be passed.
    /// </summary>
    internal interface IDeviceStorageExistenceChecker
    {
        /// <summary>
        /// Check if the specified storage location exists on the physical device
        /// </summary>
        bool IsSelectedStorageAvailable(
            StorageLocation storageLocation,
            IDeviceLicensingInfo deviceLicensingInfo);
    }
}
