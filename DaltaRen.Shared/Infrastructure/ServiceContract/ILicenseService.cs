using System.ServiceModel;

namespace DaltaRen.Shared.Infrastructure.ServiceContract
{
    /// <summary>
    /// The online DRM licence service.
    /// </summary>
    [ServiceContract]
    public interface ILicenseService
    {
        [OperationContract]
        OperationResult CheckAnonymousLicense2(ClientLicenseInfo clientLicenseInfo);

        [OperationContract]
        GetLicenseArticleCatalogueResponse GetLicenseArticleCatalogue2(GetLicenseArticleCatalogueRequest request);

        [OperationContract]
        GetBlockedLicensesResponse GetBlockedLicenses(GetBlockedLicensesRequest request);

        [OperationContract]
        GetLicenseStatusDescriptionResponse GetLicenseStatusDescription();

        [OperationContract]
        GetLicenseStatusResponse GetLicenseStatus(GetLicenseStatusRequest request);

        [OperationContract]
        SynchronizeLicenseStatusResponse SynchronizeLicenseStatus(SynchronizeLicenseStatusRequest request);
    }
}
