/*
 * Extends the article repository with an asynchronous synchronization of license articles that
 * reports a DRM service synchronization result.
 */
using System.Threading.Tasks;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.LicenseManagement.DrmServiceCommunication;

namespace DaltaRen.Client.LicenseManagement.ArticleManagement
{
    internal interface ILicenseArticleManager : ILicenseArticleRepository
    {
        Task<DrmServiceSynchronizationResult> SynchronizeLicenseArticlesAsync();
    }
}
