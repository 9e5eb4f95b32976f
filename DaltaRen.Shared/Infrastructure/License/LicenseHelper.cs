using System;

namespace DaltaRen.Shared.Infrastructure.License
{
    /// <summary>
    /// Classifies articles by the fields of their article number (see <see cref="LicenseArticleMetaData"/>).
    /// </summary>
    public static class LicenseHelper
    {
        // Type codes (digits 3-4 of the article number).
        private const byte EngineeringTypeCode = 1;
        private const byte RuntimeTypeCode = 2;
        private const byte EvaluationExtensionEngineeringTypeCode = 3;
        private const byte RuntimeEvaluationExtensionTypeCode = 4;
        private const byte EngineeringOemTypeCode = 5;
        private const byte RuntimeOemTypeCode = 6;
        private const byte ECockpitTypeCode = 7;
        private const byte OnlineServiceTypeCode = 8;

        public static bool IsEngineeringLicense(string articleNumber) => HasTypeCode(articleNumber, EngineeringTypeCode);

        public static bool IsFlexibleLicense(string articleNumber) => LicenseArticleMetaData.Parse(articleNumber).IsFlexible;

        public static bool IsExplicitLicense(string articleNumber) => !IsFlexibleLicense(articleNumber);

        public static bool IsEngineeringOemLicense(string articleNumber) => HasTypeCode(articleNumber, EngineeringOemTypeCode);

        public static bool IsRuntimeOemLicense(string articleNumber) => HasTypeCode(articleNumber, RuntimeOemTypeCode);

        public static bool IsRuntimeLicense(string articleNumber) => HasTypeCode(articleNumber, RuntimeTypeCode);

        public static bool IsValidAddOnLicense(string articleNumber, byte typeCode, short productCode)
        {
            if (!LicenseArticleHelper.IsLegalArticleFormat(articleNumber))
            {
                return false;
            }

            var metaData = LicenseArticleMetaData.Parse(articleNumber);
            return metaData.TypeCode == typeCode && metaData.ProductCode == productCode;
        }

        public static bool IsECockpitLicense(ulong articleNumber) => HasTypeCode(LicenseArticleHelper.GetArticleNumberString(articleNumber), ECockpitTypeCode);

        public static bool IsEvaluationExtensionEngineeringLicense(ulong articleNumber) => IsEvaluationExtensionEngineeringLicense(LicenseArticleHelper.GetArticleNumberString(articleNumber));

        public static bool IsEvaluationExtensionEngineeringLicense(string articleNumber) => HasTypeCode(articleNumber, EvaluationExtensionEngineeringTypeCode);

        public static bool IsEvaluationExtensionLicense(string articleNumber) => IsEvaluationExtensionEngineeringLicense(articleNumber) || IsRuntimeEvaluationExtensionLicense(articleNumber);

        public static bool IsOemLicense(string articleNumber) => IsEngineeringOemLicense(articleNumber) || IsRuntimeOemLicense(articleNumber);

        public static bool IsOnlineServiceLicense(ulong articleNumber) => HasTypeCode(LicenseArticleHelper.GetArticleNumberString(articleNumber), OnlineServiceTypeCode);

        public static bool IsRuntimeEvaluationExtensionLicense(string articleNumber) => HasTypeCode(articleNumber, RuntimeEvaluationExtensionTypeCode);

        public static bool IsAnonymousLicense(ulong articleNumber) => LicenseArticleMetaData.Parse(LicenseArticleHelper.GetArticleNumberString(articleNumber)).IsAnonymous;

        public static bool IsExplicitRuntimeLicense(string articleNumber) => IsExplicitLicense(articleNumber) && IsRuntimeLicense(articleNumber);

        public static bool IsTimeLimitedLicense(string articleNumber) => LicenseArticleMetaData.Parse(articleNumber).IsTimeLimited;

        /// <summary>
        /// Now (UTC) plus the valid time of a time-limited article; <see cref="DateTime.MinValue"/> (not set) for any other article.
        /// </summary>
        /// <summary>
        /// A licence whose article has a multiplicity code above 1 may be used that many times.
        /// </summary>
        public static bool CanLicenseUsedMultipleTimes(string articleNumber) => LicenseArticleMetaData.Parse(articleNumber).MultiplicityCode > 1;

        /// <summary>
        /// An engineering licence, plain or OEM, of software that runs on the engineering PC.
        /// </summary>
        public static bool IsEngineeringPcSoftwareLicense(string articleNumber) => IsEngineeringLicense(articleNumber) || IsEngineeringOemLicense(articleNumber);

        public static DateTime GetExpirationDate(string articleNumber)
        {
            var validTime = LicenseArticleMetaData.Parse(articleNumber).ValidTime;
            return validTime.HasValue ? DateTime.UtcNow.AddDays(validTime.Value) : DateTime.MinValue;
        }

        private static bool HasTypeCode(string articleNumber, byte typeCode) => LicenseArticleMetaData.Parse(articleNumber).TypeCode == typeCode;
    }
}
