using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.LicenseManagement.Validation;

namespace DaltaRen.Client.Extensions
{
    /// <summary>
    /// <see cref="LicenseValidationFailedReason"/> extensions.
    /// </summary>
    public static class LicenseValidationFailedReasonExtensions
    {
        /// <summary>
        /// Converts the <see cref="LicenseValidationFailedReason"/> to its equivalent <see cref="AddLicenseError"/> representation.
        /// </summary>
        /// <param name="licenseValidationFailedReason">The <see cref="LicenseValidationFailedReason"/> to be converted to an <see cref="AddLicenseError"/> instance.</param>
        public static AddLicenseError ToAddLicenseError(this LicenseValidationFailedReason licenseValidationFailedReason)
        {
            switch (licenseValidationFailedReason)
            {
                case LicenseValidationFailedReason.UnknownError:
                    return AddLicenseError.UnknownError;
                default:
                    return (AddLicenseError)((int)licenseValidationFailedReason);
            }
        }
    }
}
