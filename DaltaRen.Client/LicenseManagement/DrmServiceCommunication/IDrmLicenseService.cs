/*
 * Asynchronous calls to the DRM license service: an anonymous license check, synchronization of
 * status transitions, the article catalogue, the blocked-license list, status descriptions and
 * license status queries.
 */
using DaltaRen.Shared.Infrastructure.ServiceContract;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DaltaRen.Client.LicenseManagement.DrmServiceCommunication
{
    internal interface IDrmLicenseService
    {
        /// <summary>
        /// Only the anonymous check and the status synchronization accept a cancellation token.
        /// </summary>
        Task<OperationResult> CheckAnonymousLicenseAsync(
            ClientLicenseInfo licenseInfo, CancellationToken cancellationToken);

        Task<SynchronizeLicenseStatusResponse> SynchronizeLicenseStatusAsync(
            IEnumerable<LicenseStatusTransition> transitions, CancellationToken cancellationToken);

        Task<GetLicenseArticleCatalogueResponse> GetLicenseArticlesAsync(
            GetLicenseArticleCatalogueRequest request);

        Task<GetBlockedLicensesResponse> GetLicenseBlacklistAsync(GetBlockedLicensesRequest request);

        Task<GetLicenseStatusDescriptionResponse> GetLicenseStatusDescriptionAsync();

        Task<GetLicenseStatusResponse> GetLicenseStatusAsync(GetLicenseStatusRequest request);
    }
}
