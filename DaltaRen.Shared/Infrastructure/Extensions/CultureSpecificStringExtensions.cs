using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DaltaRen.Shared.Infrastructure.ServiceContract;

namespace DaltaRen.Shared.Infrastructure.Extensions
{
    public static class CultureSpecificStringExtensions
    {
        /// <summary>
        /// The text of the culture, else of its language, else the English one, else the first; null when there is none.
        /// </summary>
        public static CultureSpecificString GetByCultureOrDefault(this IEnumerable<CultureSpecificString> strings, CultureInfo cultureInfo)
        {
            var list = strings?.Where(s => s != null).ToList() ?? new List<CultureSpecificString>();

            return list.FirstOrDefault(s => string.Equals(s.CultureCode, cultureInfo.Name, StringComparison.OrdinalIgnoreCase))
                ?? list.FirstOrDefault(s => IsLanguage(s, cultureInfo.TwoLetterISOLanguageName))
                ?? list.FirstOrDefault(s => IsLanguage(s, "en"))
                ?? list.FirstOrDefault();
        }

        private static bool IsLanguage(CultureSpecificString text, string language)
        {
            return string.Equals((text.CultureCode ?? string.Empty).Split('-')[0], language, StringComparison.OrdinalIgnoreCase);
        }
    }
}
