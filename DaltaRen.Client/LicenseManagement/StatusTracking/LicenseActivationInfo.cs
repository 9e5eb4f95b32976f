/*
 * Holds a license key, hardware identifier and expiration date, set once in the constructor and
 * exposed through read-only properties.
 */
namespace DaltaRen.Client.LicenseManagement.StatusTracking
{
    using System;

    public class LicenseActivationInfo
    {
        private readonly string licenseKey;
        private readonly string hardwareId;
        private readonly DateTime expirationDate;

        public LicenseActivationInfo(string licenseKey, string hardwareId, DateTime expirationDate)
        {
            this.licenseKey = licenseKey;
            // A null hardware identifier is stored as an empty string, so HardwareId never returns
            // null, while the license key is stored exactly as passed.
            this.hardwareId = hardwareId ?? string.Empty;
            this.expirationDate = expirationDate;
        }

        public string LicenseKey => this.licenseKey;

        public string HardwareId => this.hardwareId;

        public DateTime ExpirationDate => this.expirationDate;
    }
}
