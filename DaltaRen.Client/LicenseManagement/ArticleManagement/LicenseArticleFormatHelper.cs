/*
 * Lets client code check article-number format by passing the string to the shared
 * LicenseArticleHelper check.
 */
using DaltaRen.Shared.Infrastructure.License;

namespace DaltaRen.Client.LicenseManagement.ArticleManagement
{
    public static class LicenseArticleFormatHelper
    {
        public static bool IsLegalArticleFormat(string articleNumber)
        {
            return LicenseArticleHelper.IsLegalArticleFormat(articleNumber);
        }
    }
}
