using System;

namespace DaltaRen.Client.Contract.LicenseManagement
{
    public interface ILicenseHelper
    {
        bool IsEngineeringOemLicense(string articleNumber);

        bool IsRuntimeOemLicense(string articleNumber);

        bool IsRuntimeLicense(string articleNumber);

        bool IsValidAddOnLicense(string articleNumber, byte typeCode, short productCode);

        bool IsECockpitLicense(ulong articleNumber);

        /// <summary>
        /// Checks whether the given article is an engineering extension / upgrade license.
        /// </summary>
        /// <param name="articleNumber">24 digit article number.</param>
        /// <returns>True, if this is an engineering extension license, otherwise false.</returns>
        bool IsEvaluationExtensionEngineeringLicense(ulong articleNumber);

        /// <summary>
        /// Checks whether the given article is an engineering extension / upgrade license.
        /// </summary>
        /// <param name="articleNumber">24 digit article number  as string.</param>
        /// <returns>True, if this is an engineering extension license, otherwise false.</returns>
        bool IsEvaluationExtensionEngineeringLicense(string articleNumber);

        bool IsEvaluationExtensionLicense(string articleNumber);

        bool IsOemLicense(string articleNumber);

        /// <summary>
        /// Checks whether the given article is one of the Manufacturer Online Service licenses.
        /// </summary>
        /// <param name="articleNumber">24 digit article number.</param>
        /// <returns>True if the article is one of the MOS licenses, false otherwise.</returns>
        bool IsOnlineServiceLicense(ulong articleNumber);

        bool IsRuntimeEvaluationExtensionLicense(string articleNumber);

        /// <summary>
        /// Checks whether the given article is an anonymous license.
        /// </summary>
        /// <param name="articleNumber">24 digit article number.</param>
        /// <returns>True, if this is an anonymous license, otherwise false.</returns>
        bool IsAnonymousLicense(ulong articleNumber);

        bool IsEngineeringLicense(string articleNumber);

        /// <summary>
        /// Checks whether the given article is a flexible license.
        /// </summary>
        /// <param name="articleNumber">24 digit article number.</param>
        /// <returns>True, if this is an flexible license, otherwise false.</returns>
        bool IsFlexibleLicense(string articleNumber);

        bool IsExplicitLicense(string articleNumber);

        bool IsExplicitRuntimeLicense(string articleNumber);

        /// <summary>
        /// Checks whether the given article number represents a time limited license.
        /// </summary>
        /// <param name="articleNumber">24 digit article number.</param>
        /// <returns>True if the given license is a time limited license, false otherwise.</returns>
        bool IsTimeLimitedLicense(string articleNumber);

        DateTime GetExpirationDate(string articleNumber);

        bool CanLicenseUsedMultipleTimes(string articleNumber);

        bool IsEngineeringPcSoftwareLicense(string articleNumber);
    }
}
