using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Contract.Integration.Device
{
    /// <summary>
    /// One storage the device supports, with its hardware id as raw bytes, the same type that
    /// FromEncryptedLicenseData takes.
    /// </summary>
    public interface IRawStorageInfo
    {
        StorageLocation Storage { get; }
        byte[] HardwareId { get; }
    }
}
