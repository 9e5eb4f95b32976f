using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Contract.Integration.Device
{
    /// <summary>
    /// One license to be written to a device, with the target storage it belongs to.
    /// </summary>
    public interface ILicenseData
    {
        byte[] LicenseData { get; }

        /// <summary>
        /// May be used to check assignment consistency 
        /// </summary>
        string CustomerName { get; }

        StorageLocation StorageLocation { get; }

        /// <summary>
        /// Maybe used for license assignment consistency checks
        /// </summary>
        ILicense License { get; }

    }
}
