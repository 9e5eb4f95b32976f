/*
 * Exposes the shared article-number comparison through the ILicenseArticleHelper contract as a MEF
 * part; the single shared instance holds no state and forwards both arguments unchanged.
 */
using System.ComponentModel.Composition;
using DaltaRen.Client.Contract.LicenseManagement;
using LicenseArticleHelper = DaltaRen.Shared.Infrastructure.License.LicenseArticleHelper;

namespace DaltaRen.Client.LicenseManagement
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(ILicenseArticleHelper))]
    internal class LicenseArticleHelperWrapper : ILicenseArticleHelper
    {
        public bool IsTheSameArticleNumber(string articleNumber1, string articleNumber2)
        {
            return LicenseArticleHelper.IsTheSameArticleNumber(articleNumber1, articleNumber2);
        }
    }
}
