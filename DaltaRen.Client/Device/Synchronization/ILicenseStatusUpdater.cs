using System.Collections.Generic;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Device.Synchronization
{
    /// <summary>
    /// Keeps assignment status in step with what the device actually holds after uploading.
    /// </summary>
    internal interface ILicenseStatusUpdater
    {
        /// <summary>
        /// Update all license assignment status after successful saving the license files to device
        /// </summary>
        void UpdateStatusAfterUploading(IDeviceLicensingInfo deviceLicensingInfoToSave);

        /// <summary>
        /// Set license status based on whether it was removed from device after upload
        /// </summary>
        void SetStatusForDeviceSideLicense(ILicense license);

        /// <summary>
        /// Update and save assigned license. Any license removed from device will be removed from demand assignment
        /// Any license not loaded into device will be changed to dissociated
        /// </summary>
        void UpdateRemovedOrNotOnDeviceLicenses(
            IDeviceLicensingInfo deviceLicensingInfo,
            StorageLocation storageLocation,
            IEnumerable<ILicense> uploadedAssignedLicensesOnDevice);

        /// <summary>
        /// Async counterpart taking the device contract and the assigned licenses found on that
        /// storage location.
        /// </summary>
        Task UpdateAssignedLicensesAsync(
            IDeviceLicensingInfo contractInfo,
            StorageLocation storageLocation,
            IEnumerable<ILicense> uploadedAssignedLicensesOnDevice);
    }
}
