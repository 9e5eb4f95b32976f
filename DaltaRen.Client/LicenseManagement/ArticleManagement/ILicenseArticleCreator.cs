/*
 * Builds license article models, either from an article entry of the service contract or from an
 * article number alone.
 */
using DaltaRen.Client.ContractModels;
using DaltaRen.Shared.Infrastructure.ServiceContract;

namespace DaltaRen.Client.LicenseManagement.ArticleManagement
{
    internal interface ILicenseArticleCreator
    {
        LicenseArticleModel FromArticleEntry(LicenseArticleEntry articleEntry);

        LicenseArticleModel FromArticleNumber(
            string articleNumber);
    }
}
