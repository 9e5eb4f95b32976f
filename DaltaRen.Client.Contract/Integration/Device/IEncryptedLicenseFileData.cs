using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Contract.Integration.Device
{
    /// <summary>
    /// An encrypted license file as read from a device, tagged with the storage it came from.
    /// </summary>
    public interface IEncryptedLicenseFileData
    {
        byte[] EncryptedLicenseDataFile { get; }

        /// <summary>
        /// The shown contract gives no other link from this file to an IRawStorageInfo entry than a
        /// matching StorageLocation.
        /// </summary>
        StorageLocation StorageLocation { get; }
    }
}
