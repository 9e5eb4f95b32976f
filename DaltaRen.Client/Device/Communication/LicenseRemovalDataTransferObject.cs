/*
 * Pairs a shortened license key with its license as one ILicenseRemovalData value, set once in the
 * constructor and read-only afterwards.
 */
namespace DaltaRen.Client.Device.Communication
{
    using DaltaRen.Client.Contract.Integration.Device;
    using DaltaRen.Client.Contract.LicenseManagement;

    internal class LicenseRemovalDataTransferObject : ILicenseRemovalData
    {
        /// <summary>
        /// Neither argument is checked, so a null key or license is stored unchanged.
        /// </summary>
        public LicenseRemovalDataTransferObject(string shortenedLicenseKey,
                                                ILicense license)
        {
            ShortenedLicenseKey          = shortenedLicenseKey                   ;
            License                      = license                               ;
        }

        public string ShortenedLicenseKey                                        { get; }
        public ILicense License                                                  { get; }
    }
}
