/*
 * Carries license bytes, customer name, target storage location and the license as one
 * ILicenseData value, set once in the constructor and exposed only through get-only properties.
 */
namespace DaltaRen.Client.Device.Communication
{
    using DaltaRen.Client.Contract.Integration.Device;
    using DaltaRen.Client.Contract.LicenseManagement;

    internal class LicenseDataTransferObject : ILicenseData
    {
        /// <summary>
        /// Values are stored as given, with no null checks; the byte array is held by reference, so
        /// later changes the caller makes to it show through LicenseData.
        /// </summary>
        public LicenseDataTransferObject(byte[] licenseData,
                                         string customerName,
                                         StorageLocation storageLocation,
                                         ILicense license)
        {
            LicenseData                  = licenseData                           ;
            CustomerName                 = customerName                          ;
            StorageLocation              = storageLocation                       ;
            License                      = license                               ;
        }

        public byte[] LicenseData                                                { get; }
        public string CustomerName                                               { get; }
        public StorageLocation StorageLocation                                   { get; }
        public ILicense License                                                  { get; }
    }
}
