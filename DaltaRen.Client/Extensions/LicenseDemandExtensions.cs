using System.Collections.Concurrent;

using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Shared.Infrastructure.License;

namespace DaltaRen.Client.Extensions
{
    /// <summary>
    /// Extensions for <see cref="ILicenseDemand"/>.
    /// </summary>
    public static class LicenseDemandExtensions
    {
        /// <summary>
        /// Article metadata is keyed by article number and shared across threads and calls. Nothing
        /// in this class removes entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, LicenseArticleMetaData> Cache = new ConcurrentDictionary<string, LicenseArticleMetaData>();

        /// <summary>
        /// Determines whether the given <see cref="ILicenseDemand"/> is valid or not.
        /// </summary>
        /// <param name="licenseDemand">The <see cref="ILicenseDemand"/> instance to be checked for validity.</param>
        /// <returns><c>true</c> if and only if the given <see cref="ILicenseDemand"/> is no <c>null</c> object and has a valid article number; otherwise <c>false</c>.</returns>
        public static bool IsValid(this ILicenseDemand licenseDemand)
        {
            // A null demand is treated as invalid rather than throwing.
            if (licenseDemand is not null)
            {
                return LicenseArticleHelper.IsLegalArticleFormat(licenseDemand.RequiredArticleNumber);
            }

            return false;
        }

        /// <summary>
        /// Determines whether the given <see cref="ILicenseDemand"/> has the expected class.
        /// </summary>
        /// <param name="licenseDemand">The <see cref="ILicenseDemand"/> instance to be checked for the expected <see cref="LicenseClass"/>.</param>
        /// <param name="expectedClass">The expected <see cref="LicenseClass"/>.</param>
        /// <returns><c>true</c> if and only the given <see cref="ILicenseDemand"/> is not <c>null</c>, has a valid article number and matching <see cref="LicenseClass"/>; otherwise <c>false</c>.</returns>
        public static bool IsExpectedClass(this ILicenseDemand licenseDemand, LicenseClass expectedClass)
        {
            // Invalid or null demands never match any class, so the article number is only parsed
            // once its format has passed the check.
            if (!licenseDemand.IsValid())
            {
                return false;
            }

            // Only Flexible maps to a flexible article, so every other expected class matches any
            // non-flexible article. For example, expecting Flexible on a non-flexible article
            // gives false == true, which is false.
            return Cache.GetOrAdd(licenseDemand.RequiredArticleNumber, LicenseArticleMetaData.Parse(licenseDemand.RequiredArticleNumber)).IsFlexible == (expectedClass == LicenseClass.Flexible);
        }
    }
}
