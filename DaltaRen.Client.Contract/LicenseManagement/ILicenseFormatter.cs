namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// License keys are compared through IsTheSameLicenseKey rather than with plain string
    /// equality.
    /// </summary>
    public interface ILicenseFormatter
    {
        /// <summary>
        /// Returns '-' in the current version.
        /// </summary>
        string LicenseKeySeparator { get; }

        bool IsTheSameLicenseKey(string licenseKey1, string licenseKey2);

        string ReplaceAndDeleteSpecialCharacters(string licenseKey);

        string ReplaceSpecialCharacters(string licenseKey);

        string DeleteSpecialCharacters(string licenseKey);

        string AddDashToLicense(string licenseKey);

        string GetFormattedCorrectedLicenseKey(string licenseKey);

        string GetMaskedLicenseKey(string licenseKey);

        /// <summary>
        /// Standardizes the name by removing leading and dangling whitespaces and replacing
        /// multiple tabs or blank characters by a single blank. 
        /// </summary>
        /// <param name="customerName">Name to be checked.</param>
        /// <returns>Standardized name of the interested party.</returns>
        string StandardizeCustomerName(string customerName);

        /// <summary>
        /// Serial numbers enter as a long, while ILicense.SerialNumber is a string.
        /// </summary>
        string GetFormattedSerialNumber(long serialNumber);

        string GetMaskedLicenseKeyWithSerialNumber(string licenseKey, string serialNumber);
    }
}
