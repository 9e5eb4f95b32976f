using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DaltaRen.Shared.Infrastructure.License
{
    /// <summary>
    /// Formats licence keys and customer names. It only rewrites the characters it is given:
    /// it never adds, completes or checks characters of a key.
    /// </summary>
    /// <remarks>
    /// Key format: the raw key is 40 letters and digits (upper case). The formatted key is the raw key
    /// in groups of <see cref="GroupLength"/> characters joined by <see cref="LicenseKeySeparator"/>,
    /// e.g. ABCDE-FGHIJ-...; every character that is not a letter or a digit is a special character.
    /// </remarks>
    public static class LicenseFormatter
    {
        private const int GroupLength = 5;
        private const char MaskCharacter = '*';

        public static string LicenseKeySeparator => "-";

        public static bool IsTheSameLicenseKey(string licenseKey1, string licenseKey2)
        {
            return ReplaceAndDeleteSpecialCharacters(licenseKey1) == ReplaceAndDeleteSpecialCharacters(licenseKey2);
        }

        public static string ReplaceAndDeleteSpecialCharacters(string licenseKey)
        {
            return DeleteSpecialCharacters(ReplaceSpecialCharacters(licenseKey));
        }

        /// <summary>
        /// Corrects a typed key: surrounding whitespace is removed, letters become upper case and every other
        /// special character becomes the separator.
        /// </summary>
        public static string ReplaceSpecialCharacters(string licenseKey)
        {
            if (licenseKey == null)
            {
                return null;
            }

            var corrected = licenseKey.Trim().Select(c => char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : LicenseKeySeparator[0]);
            return new string(corrected.ToArray());
        }

        /// <summary>
        /// Removes every special character (separators, blanks, ...).
        /// </summary>
        public static string DeleteSpecialCharacters(string licenseKey)
        {
            return licenseKey == null ? null : new string(licenseKey.Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>
        /// Puts the separator between the groups of a raw key.
        /// </summary>
        public static string AddDashToLicense(string licenseKey)
        {
            if (licenseKey == null)
            {
                return null;
            }

            var result = new StringBuilder();
            for (var i = 0; i < licenseKey.Length; i++)
            {
                if (i > 0 && i % GroupLength == 0)
                {
                    result.Append(LicenseKeySeparator);
                }

                result.Append(licenseKey[i]);
            }

            return result.ToString();
        }

        public static string GetFormattedCorrectedLicenseKey(string licenseKey)
        {
            return AddDashToLicense(ReplaceAndDeleteSpecialCharacters(licenseKey));
        }

        /// <summary>
        /// Returns the formatted key with only its first group readable, for log texts.
        /// </summary>
        public static string GetMaskedLicenseKey(string licenseKey)
        {
            var masked = (GetFormattedCorrectedLicenseKey(licenseKey) ?? string.Empty).ToCharArray();
            for (var i = GroupLength; i < masked.Length; i++)
            {
                if (masked[i] != LicenseKeySeparator[0])
                {
                    masked[i] = MaskCharacter;
                }
            }

            return new string(masked);
        }

        /// <summary>
        /// Removes leading and trailing whitespace and replaces each run of tabs or blanks by one blank.
        /// </summary>
        public static string StandardizeCustomerName(string customerName)
        {
            return customerName == null ? null : Regex.Replace(customerName.Trim(), "[ \t]+", " ");
        }

        public static string GetFormattedSerialNumber(long serialNumber)
        {
            return serialNumber.ToString(CultureInfo.InvariantCulture);
        }

        public static string GetMaskedLicenseKeyWithSerialNumber(string licenseKey, string serialNumber)
        {
            return GetMaskedLicenseKey(licenseKey) + " (" + serialNumber + ")";
        }
    }
}
