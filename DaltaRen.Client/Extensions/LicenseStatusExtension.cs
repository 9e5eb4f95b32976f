using System;
using System.Globalization;

using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.LicenseManagement.DrmServiceCommunication;

namespace DaltaRen.Client.Extensions
{
    /// <summary>
    /// LicenseStatus extension.
    /// </summary>
    public static class LicenseStatusExtension
    {
        /// <summary>
        /// This is assigned outside this class. Until it is set, every method here returns a fixed,
        /// non-localized placeholder text.
        /// </summary>
        internal static ILicenseStatusDescriptionManager LicenseStatusDescriptionManager;

        /// <summary>
        /// Gets the localized status string.
        /// </summary>
        /// <param name="licenseStatus">The license LicenseStatus.</param>
        /// <param name="expirationDate">The expiration date.</param>
        public static string GetLocalizedStatus(this LicenseStatus licenseStatus, DateTime expirationDate)
        {
            if (LicenseStatusDescriptionManager != null)
            {
                // The status is passed to the manager as its numeric value.
                return LicenseStatusDescriptionManager.GetStatusValue((byte)licenseStatus, expirationDate);
            }

            // This placeholder is returned instead of throwing, so callers always get a string
            // even before the manager is loaded.
            return "Empty status without loaded manager";
        }

        /// <summary>
        /// Gets the localized status string.
        /// </summary>
        /// <param name="licenseStatus">The license LicenseStatus.</param>
        /// <param name="expirationDate">The expiration date.</param>
        /// <param name="cultureInfo">Language culture info.</param>
        public static string GetLocalizedStatus(this LicenseStatus licenseStatus, DateTime expirationDate, CultureInfo cultureInfo)
        {
            // This overload follows the same null fallback but resolves the text for the given
            // culture instead of the default one.
            if (LicenseStatusDescriptionManager != null)
            {
                return LicenseStatusDescriptionManager.GetStatusValue((byte)licenseStatus, expirationDate, cultureInfo);
            }

            return "Empty status without loaded manager";
        }

        /// <summary>
        /// Gets the localized status description.
        /// </summary>
        /// <param name="licenseStatus">The license LicenseStatus.</param>
        public static string GetLocalizedStatusDescription(this LicenseStatus licenseStatus)
        {
            // The description lookup uses the numeric status only. The expiration date does not
            // affect the text.
            if (LicenseStatusDescriptionManager != null)
            {
                return LicenseStatusDescriptionManager.GetStatusDescription((byte)licenseStatus);
            }

            return "Empty status without loaded manager";
        }

        /// <summary>
        /// Gets the localized status description.
        /// </summary>
        /// <param name="licenseStatus">The license LicenseStatus.</param>
        /// <param name="cultureInfo">Language culture info.</param>
        public static string GetLocalizedStatusDescription(this LicenseStatus licenseStatus, CultureInfo cultureInfo)
        {
            // This overload behaves like the one above but resolves the description for the given
            // culture.
            if (LicenseStatusDescriptionManager != null)
            {
                return LicenseStatusDescriptionManager.GetStatusDescription((byte)licenseStatus, cultureInfo);
            }

            return "Empty status without loaded manager";
        }
    }
}
