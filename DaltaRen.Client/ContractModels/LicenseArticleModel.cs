/*
 * Supplies the display data of a license article, and resolves each of its descriptions from
 * per-culture string arrays every time it is read. The parameterless description properties pass
 * the calling thread's UI culture to the matching GetLocalized… method. Those methods run through
 * GetLocalizedText. The article and product descriptions fall back to ArticleNumber when no text
 * is found; the other descriptions fall back to an empty string.
 */
using System;
using System.Collections.Generic;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Shared.Infrastructure.Extensions;
using DaltaRen.Shared.Infrastructure.ServiceContract;

namespace DaltaRen.Client.ContractModels
{
    /// <summary>
    /// The service LicenseArticle
    /// </summary>
    public class LicenseArticleModel : ILicenseArticle
    {
        /// <inheritdoc />
        public string ArticleNumber { get; set; }

        /// <inheritdoc />
        public string ArticleDescription => GetLocalizedArticleDescription(GetCurrentFrameworkCulture());

        /// <inheritdoc />
        public bool IsFlexible { get; set; }

        /// <inheritdoc />
        public byte TypeCode { get; set; }

        /// <inheritdoc />
        public bool IsAnonymous { get; set; }

        /// <inheritdoc />
        public bool IsTimeLimited { get; set; }

        /// <inheritdoc />
        public short? ValidTime { get; set; }

        /// <inheritdoc />
        public short ValueCode { get; set; }

        /// <inheritdoc />
        public bool Display { get; set; }

        /// <inheritdoc />
        public bool Transferable { get; set; }

        /// <inheritdoc />
        public short AmountOfLicenseKeys { get; set; }

        /// <inheritdoc />
        public byte? MultiplicityCode { get; set; }

        /// <inheritdoc />
        public short? Points { get; set; }

        /// <inheritdoc />
        public byte LicenseTypeId { get; set; }

        /// <inheritdoc />
        public short ProductCode { get; set; }

        /// <inheritdoc />
        public string LicenseTypeDescription => GetLocalizedLicenseTypeDescription(GetCurrentFrameworkCulture());

        /// <inheritdoc />
        public string MultiplicityDescription => GetLocalizedMultiplicityDescription(GetCurrentFrameworkCulture());

        /// <inheritdoc />
        public string ProductDescription => GetLocalizedProductDescription(GetCurrentFrameworkCulture());

        /// <inheritdoc />
        public string ManufacturerDescription => GetLocalizedManufacturerDescription(GetCurrentFrameworkCulture());

        /// <summary>
        /// Translation sets are filled inside the assembly and may stay null, since every reader
        /// passes through GetLocalizedText, which treats null as "no text".
        /// </summary>
        internal CultureSpecificString[] ArticleDescriptions { get; set; }

        internal CultureSpecificString[] LicenseTypeDescriptions { get; set; }

        internal CultureSpecificString[] MultiplicityDescriptions { get; set; }

        internal CultureSpecificString[] ProductDescriptions { get; set; }

        internal CultureSpecificString[] ManufacturerDescriptions { get; set; }

        /// <inheritdoc />
        public string GetLocalizedArticleDescription(System.Globalization.CultureInfo cultureInfo)
        {
            // If no article text is found for the culture, ArticleNumber is returned instead, so a
            // list shows an identifier rather than a blank.
            return GetLocalizedTextOrArticleNumber(ArticleDescriptions, cultureInfo);
        }

        /// <inheritdoc />
        public string GetLocalizedLicenseTypeDescription(System.Globalization.CultureInfo cultureInfo)
        {
            // The license type, multiplicity and manufacturer texts have no fallback and come back
            // as an empty string when missing.
            return GetLocalizedText(LicenseTypeDescriptions, cultureInfo);
        }

        /// <inheritdoc />
        public string GetLocalizedMultiplicityDescription(System.Globalization.CultureInfo cultureInfo)
        {
            return GetLocalizedText(MultiplicityDescriptions, cultureInfo);
        }

        /// <inheritdoc />
        public string GetLocalizedProductDescription(System.Globalization.CultureInfo cultureInfo)
        {
            return GetLocalizedTextOrArticleNumber(ProductDescriptions, cultureInfo);
        }

        /// <inheritdoc />
        public string GetLocalizedManufacturerDescription(System.Globalization.CultureInfo cultureInfo)
        {
            return GetLocalizedText(ManufacturerDescriptions, cultureInfo);
        }

        /// <summary>
        /// Nothing is cached, so the same instance can show different text on threads with
        /// different UI cultures, or after the culture changes.
        /// </summary>
        private static System.Globalization.CultureInfo GetCurrentFrameworkCulture()
        {
            return System.Threading.Thread.CurrentThread.CurrentUICulture;
        }

        /// <summary>
        /// Returns string.Empty both for a null array and when GetByCultureOrDefault finds no
        /// entry, so callers never get null from this method.
        /// </summary>
        private static string GetLocalizedText(
            IEnumerable<CultureSpecificString> cultureSpecificStrings, System.Globalization.CultureInfo cultureInfo)
        {
            if (cultureSpecificStrings == null)
            {
                return string.Empty;
            }

            var description = cultureSpecificStrings.GetByCultureOrDefault(cultureInfo);

            if (description is null)
            {
                return string.Empty;
            }

            // The entry's Value is returned as stored, so it may itself be null or empty even when
            // an entry matched.
            return description.Value;
        }

        private string GetLocalizedTextOrArticleNumber(
            IEnumerable<CultureSpecificString> cultureSpecificStrings, System.Globalization.CultureInfo cultureInfo)
        {
            var localizedText = GetLocalizedText(cultureSpecificStrings, cultureInfo);

            // IsNullOrEmpty is needed because an entry that matched but holds null or "" also
            // counts as missing text here.
            if (!string.IsNullOrEmpty(localizedText))
            {
                return localizedText;
            }

            // ArticleNumber is a plain settable property and can be null, so this fallback can
            // still yield null.
            return ArticleNumber;
        }
    }
}
