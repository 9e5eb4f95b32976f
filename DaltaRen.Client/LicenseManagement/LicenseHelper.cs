/*
 * Forwards article-number classification checks to the shared LicenseHelper, once through a static
 * class and once through a MEF-exported ILicenseHelper instance. Neither adds logic, so each
 * answer, and the outcome for null or malformed article numbers, depends only on the shared type.
 * The two are not identical: the exported wrapper also offers time-limit, expiration-date,
 * multiple-use and PC software checks that the static class lacks, so code needing those must
 * import ILicenseHelper. Some checks take the article number as a string and others as a ulong,
 * and the caller must supply the form a member accepts.
 */
using System.ComponentModel.Composition;
using DaltaRen.Client.Contract.LicenseManagement;
using LicenseHelperType = DaltaRen.Shared.Infrastructure.License.LicenseHelper;

namespace DaltaRen.Client.LicenseManagement
{
    /// <summary>
    /// Static access that needs no composition container; every member returns the shared helper's
    /// result unchanged.
    /// </summary>
    public static class LicenseHelper
    {
        public static bool IsEngineeringLicense(string articleNumber)
        {
            return LicenseHelperType.IsEngineeringLicense(articleNumber);
        }

        public static bool IsFlexibleLicense(string articleNumber)
        {
            return LicenseHelperType.IsFlexibleLicense(articleNumber);
        }

        public static bool IsExplicitLicense(string articleNumber)
        {
            return LicenseHelperType.IsExplicitLicense(articleNumber);
        }

        public static bool IsEngineeringOemLicense(string articleNumber)
        {
            return LicenseHelperType.IsEngineeringOemLicense(articleNumber);
        }

        public static bool IsRuntimeOemLicense(string articleNumber)
        {
            return LicenseHelperType.IsRuntimeOemLicense(articleNumber);
        }

        public static bool IsRuntimeLicense(string articleNumber)
        {
            return LicenseHelperType.IsRuntimeLicense(articleNumber);
        }

        /// <summary>
        /// The type code and product code are passed through alongside the article number; the
        /// validity rule that combines them lives in the shared helper.
        /// </summary>
        public static bool IsValidAddOnLicense(string articleNumber, byte typeCode, short productCode)
        {
            return LicenseHelperType.IsValidAddOnLicense(articleNumber, typeCode, productCode);
        }

        /// <summary>
        /// IsECockpitLicense, IsOnlineServiceLicense and IsAnonymousLicense accept only the numeric
        /// form, so a string article number must be converted to ulong before calling them.
        /// </summary>
        public static bool IsECockpitLicense(ulong articleNumber)
        {
            return LicenseHelperType.IsECockpitLicense(articleNumber);
        }

        /// <summary>
        /// Two overloads exist, one for a numeric and one for a string article number, each
        /// forwarding to the matching shared overload; the compiler picks by the argument's static
        /// type.
        /// </summary>
        public static bool IsEvaluationExtensionEngineeringLicense(ulong articleNumber)
        {
            return LicenseHelperType.IsEvaluationExtensionEngineeringLicense(articleNumber);
        }

        public static bool IsEvaluationExtensionEngineeringLicense(string articleNumber)
        {
            return LicenseHelperType.IsEvaluationExtensionEngineeringLicense(articleNumber);
        }

        public static bool IsEvaluationExtensionLicense(string articleNumber)
        {
            return LicenseHelperType.IsEvaluationExtensionLicense(articleNumber);
        }

        public static bool IsOemLicense(string articleNumber)
        {
            return LicenseHelperType.IsOemLicense(articleNumber);
        }

        public static bool IsOnlineServiceLicense(ulong articleNumber)
        {
            return LicenseHelperType.IsOnlineServiceLicense(articleNumber);
        }

        public static bool IsRuntimeEvaluationExtensionLicense(string articleNumber)
        {
            return LicenseHelperType.IsRuntimeEvaluationExtensionLicense(articleNumber);
        }

        public static bool IsAnonymousLicense(ulong articleNumber)
        {
            return LicenseHelperType.IsAnonymousLicense(articleNumber);
        }
        
        public static bool IsExplicitRuntimeLicense(string articleNumber)
        {
            return LicenseHelperType.IsExplicitRuntimeLicense(articleNumber);
        }
    }
    
    /// <summary>
    /// Registered as a shared part, so one instance without state serves every importer of
    /// ILicenseHelper.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(ILicenseHelper))]
    public class LicenseHelperWrapper : ILicenseHelper
    {
        public bool IsEngineeringLicense(string articleNumber)
        {
            return LicenseHelperType.IsEngineeringLicense(articleNumber);
        }

        public bool IsFlexibleLicense(string articleNumber)
        {
            return LicenseHelperType.IsFlexibleLicense(articleNumber);
        }

        public bool IsExplicitLicense(string articleNumber)
        {
            return LicenseHelperType.IsExplicitLicense(articleNumber);
        }

        public bool IsExplicitRuntimeLicense(string articleNumber)
        {
            return LicenseHelperType.IsExplicitRuntimeLicense(articleNumber);
        }

        public bool IsEngineeringOemLicense(string articleNumber)
        {
            return LicenseHelperType.IsEngineeringOemLicense(articleNumber);
        }

        public bool IsRuntimeOemLicense(string articleNumber)
        {
            return LicenseHelperType.IsRuntimeOemLicense(articleNumber);
        }

        public bool IsRuntimeLicense(string articleNumber)
        {
            return LicenseHelperType.IsRuntimeLicense(articleNumber);
        }

        public bool IsValidAddOnLicense(string articleNumber, byte typeCode, short productCode)
        {
            return LicenseHelperType.IsValidAddOnLicense(articleNumber, typeCode, productCode);
        }

        public bool IsECockpitLicense(ulong articleNumber)
        {
            return LicenseHelperType.IsECockpitLicense(articleNumber);
        }

        public bool IsEvaluationExtensionEngineeringLicense(ulong articleNumber)
        {
            return LicenseHelperType.IsEvaluationExtensionEngineeringLicense(articleNumber);
        }

        public bool IsEvaluationExtensionEngineeringLicense(string articleNumber)
        {
            return LicenseHelperType.IsEvaluationExtensionEngineeringLicense(articleNumber);
        }

        public bool IsEvaluationExtensionLicense(string articleNumber)
        {
            return LicenseHelperType.IsEvaluationExtensionLicense(articleNumber);
        }

        public bool IsOemLicense(string articleNumber)
        {
            return LicenseHelperType.IsOemLicense(articleNumber);
        }

        public bool IsOnlineServiceLicense(ulong articleNumber)
        {
            return LicenseHelperType.IsOnlineServiceLicense(articleNumber);
        }

        public bool IsRuntimeEvaluationExtensionLicense(string articleNumber)
        {
            return LicenseHelperType.IsRuntimeEvaluationExtensionLicense(articleNumber);
        }

        public bool IsAnonymousLicense(ulong articleNumber)
        {
            return LicenseHelperType.IsAnonymousLicense(articleNumber);
        }

        /// <summary>
        /// This member and the three after it exist only on the wrapper, with no static counterpart
        /// in LicenseHelper above.
        /// </summary>
        public bool IsTimeLimitedLicense(string articleNumber)
        {
            return LicenseHelperType.IsTimeLimitedLicense(articleNumber);
        }

        /// <summary>
        /// Returns the shared helper's DateTime unchanged; this method makes no
        /// IsTimeLimitedLicense check of its own before forwarding.
        /// </summary>
        public System.DateTime GetExpirationDate(string articleNumber)
        {
            return LicenseHelperType.GetExpirationDate(articleNumber);
        }

        public bool CanLicenseUsedMultipleTimes(string articleNumber)
        {
            return LicenseHelperType.CanLicenseUsedMultipleTimes(articleNumber);
        }

        public bool IsEngineeringPcSoftwareLicense(string articleNumber)
        {
            return LicenseHelperType.IsEngineeringPcSoftwareLicense(articleNumber);
        }
    }
}
