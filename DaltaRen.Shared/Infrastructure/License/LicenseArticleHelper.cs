using System.Globalization;
using System.Linq;
using DaltaRen.Shared.Infrastructure.Extensions;
using DaltaRen.Shared.Infrastructure.ServiceContract;

namespace DaltaRen.Shared.Infrastructure.License
{
    public static class LicenseArticleHelper
    {
        public static bool IsTheSameArticleNumber(string articleNumber1, string articleNumber2)
        {
            return articleNumber1?.Trim() == articleNumber2?.Trim();
        }

        /// <summary>
        /// True for 19 decimal digits (see <see cref="LicenseArticleMetaData"/>).
        /// </summary>
        public static bool IsLegalArticleFormat(string articleNumber)
        {
            return articleNumber != null && articleNumber.Length == LicenseArticleMetaData.Length && articleNumber.All(c => c >= '0' && c <= '9');
        }

        public static string GetArticleNumberString(ulong articleNumber)
        {
            return articleNumber.ToString("D" + LicenseArticleMetaData.Length, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Joins the product, licence type and multiplicity texts of the entry in the given culture.
        /// </summary>
        public static string GetArticleDescription(LicenseArticleEntry articleEntry, CultureInfo cultureInfo)
        {
            var texts = new[]
                {
                    articleEntry.ProductMultiLanguages,
                    articleEntry.LicenseTypeDescriptionMultiLanguages,
                    articleEntry.MultiplicityMultiLanguages
                }
                .Select(strings => strings.GetByCultureOrDefault(cultureInfo)?.Value)
                .Where(text => !string.IsNullOrEmpty(text));

            return string.Join(" ", texts);
        }
    }
}
