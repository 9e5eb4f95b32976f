/*
 * Gives client code two routes to the shared license formatting routines: a static class for
 * direct calls and a MEF-exported instance implementing ILicenseFormatter for consumers that
 * import it. Both forward each argument and result unchanged, so separator, masking and formatting
 * rules, and any handling of null or malformed keys, come only from the shared LicenseFormatter
 * type. The two types declare the same members, so keeping their behaviour aligned means changing
 * both.
 */
using System.ComponentModel.Composition;
using LicenseFormatterType = DaltaRen.Shared.Infrastructure.License.LicenseFormatter;

namespace DaltaRen.Client.LicenseManagement
{
    public static class LicenseFormatter
    {
        /// <summary>
        /// The global:: prefix resolves the name from the root namespace, reaching the same shared
        /// type that the LicenseFormatterType alias names; the value is read from it on every
        /// access.
        /// </summary>
        public static string LicenseKeySeparator => global::DaltaRen.Shared.Infrastructure.License.LicenseFormatter.LicenseKeySeparator;

        public static bool IsTheSameLicenseKey(string licenseKey1, string licenseKey2)
        {
            return LicenseFormatterType.IsTheSameLicenseKey(licenseKey1, licenseKey2);
        }

        public static string ReplaceAndDeleteSpecialCharacters(string licenseKey)
        {
            return LicenseFormatterType.ReplaceAndDeleteSpecialCharacters(licenseKey);
        }

        public static string ReplaceSpecialCharacters(string licenseKey)
        {
            return LicenseFormatterType.ReplaceSpecialCharacters(licenseKey);
        }

        public static string DeleteSpecialCharacters(string licenseKey)
        {
            return LicenseFormatterType.DeleteSpecialCharacters(licenseKey);
        }

        public static string AddDashToLicense(string licenseKey)
        {
            return LicenseFormatterType.AddDashToLicense(licenseKey);
        }

        public static string GetFormattedCorrectedLicenseKey(string licenseKey)
        {
            return LicenseFormatterType.GetFormattedCorrectedLicenseKey(licenseKey);
        }

        public static string GetMaskedLicenseKey(string licenseKey)
        {
            return LicenseFormatterType.GetMaskedLicenseKey(licenseKey);
        }

        public static string StandardizeCustomerName(string customerName)
        {
            return LicenseFormatterType.StandardizeCustomerName(customerName);
        }

        /// <summary>
        /// Takes the serial number as a long, whereas GetMaskedLicenseKeyWithSerialNumber below
        /// expects the serial number already as a string.
        /// </summary>
        public static string GetFormattedSerialNumber(long serialNumber)
        {
            return LicenseFormatterType.GetFormattedSerialNumber(serialNumber);
        }

        public static string GetMaskedLicenseKeyWithSerialNumber(string licenseKey, string serialNumber)
        {
            return LicenseFormatterType.GetMaskedLicenseKeyWithSerialNumber(licenseKey, serialNumber);
        }


    }

    /// <summary>
    /// Registered as a shared part, so the container hands every importer the same instance; the
    /// class keeps no fields, so that sharing carries no state between callers.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(Contract.LicenseManagement.ILicenseFormatter))]
    public class LicenseFormatterWrapper : Contract.LicenseManagement.ILicenseFormatter
    {
        public string LicenseKeySeparator => global::DaltaRen.Shared.Infrastructure.License.LicenseFormatter.LicenseKeySeparator;

        /// <summary>
        /// Any comparison rule, such as whether separators or letter case matter, is decided by the
        /// shared type; this wrapper adds no normalisation before forwarding.
        /// </summary>
        public bool IsTheSameLicenseKey(string licenseKey1, string licenseKey2)
        {
            return LicenseFormatterType.IsTheSameLicenseKey(licenseKey1, licenseKey2);
        }

        public string ReplaceAndDeleteSpecialCharacters(string licenseKey)
        {
            return LicenseFormatterType.ReplaceAndDeleteSpecialCharacters(licenseKey);
        }

        public string ReplaceSpecialCharacters(string licenseKey)
        {
            return LicenseFormatterType.ReplaceSpecialCharacters(licenseKey);
        }

        public string DeleteSpecialCharacters(string licenseKey)
        {
            return LicenseFormatterType.DeleteSpecialCharacters(licenseKey);
        }

        public string AddDashToLicense(string licenseKey)
        {
            return LicenseFormatterType.AddDashToLicense(licenseKey);
        }

        public string GetFormattedCorrectedLicenseKey(string licenseKey)
        {
            return LicenseFormatterType.GetFormattedCorrectedLicenseKey(licenseKey);
        }

        public string GetMaskedLicenseKey(string licenseKey)
        {
            return LicenseFormatterType.GetMaskedLicenseKey(licenseKey);
        }

        public string StandardizeCustomerName(string customerName)
        {
            return LicenseFormatterType.StandardizeCustomerName(customerName);
        }

        public string GetFormattedSerialNumber(long serialNumber)
        {
            return LicenseFormatterType.GetFormattedSerialNumber(serialNumber);
        }

        public string GetMaskedLicenseKeyWithSerialNumber(string licenseKey, string serialNumber)
        {
            return LicenseFormatterType.GetMaskedLicenseKeyWithSerialNumber(licenseKey, serialNumber);
        }
    }

}
