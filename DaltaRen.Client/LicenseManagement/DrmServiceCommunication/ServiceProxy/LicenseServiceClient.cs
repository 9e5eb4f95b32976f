using System;
using System.Configuration;
using System.ServiceModel;
using DaltaRen.Client.Contract.Integration;
using DaltaRen.Shared.Infrastructure.ServiceContract;

namespace DaltaRen.Client.LicenseManagement.DrmServiceCommunication.ServiceProxy
{
    /// <summary>
    /// The WCF client of the licence service: configured by the application configuration file, or by the
    /// integration's <see cref="IWcfClientConfiguration"/> over a basic HTTP binding.
    /// </summary>
    internal class LicenseServiceClient : ClientBase<ILicenseService>, ILicenseService
    {
        private const int MaxMessageSize = 64 * 1024 * 1024;

        static LicenseServiceClient()
        {
            // Mono's configuration system is not thread-safe while it first loads a section group, which the first
            // messages serialised at the same time would do together.
            ConfigurationManager.GetSection("system.runtime.serialization/dataContractSerializer");
        }

        public LicenseServiceClient()
        {
        }

        public LicenseServiceClient(IWcfClientConfiguration configuration)
            : base(CreateBinding(configuration), new EndpointAddress(configuration.Endpoint))
        {
        }

        public OperationResult CheckAnonymousLicense2(ClientLicenseInfo clientLicenseInfo) => Channel.CheckAnonymousLicense2(clientLicenseInfo);

        public GetLicenseArticleCatalogueResponse GetLicenseArticleCatalogue2(GetLicenseArticleCatalogueRequest request) => Channel.GetLicenseArticleCatalogue2(request);

        public GetBlockedLicensesResponse GetBlockedLicenses(GetBlockedLicensesRequest request) => Channel.GetBlockedLicenses(request);

        public GetLicenseStatusDescriptionResponse GetLicenseStatusDescription() => Channel.GetLicenseStatusDescription();

        public GetLicenseStatusResponse GetLicenseStatus(GetLicenseStatusRequest request) => Channel.GetLicenseStatus(request);

        public SynchronizeLicenseStatusResponse SynchronizeLicenseStatus(SynchronizeLicenseStatusRequest request) => Channel.SynchronizeLicenseStatus(request);

        private static BasicHttpBinding CreateBinding(IWcfClientConfiguration configuration)
        {
            var secure = configuration.Endpoint.StartsWith(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            return new BasicHttpBinding(secure ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None)
            {
                OpenTimeout = configuration.OpenTimeout,
                CloseTimeout = configuration.OpenTimeout,
                SendTimeout = configuration.SendTimeout,
                MaxReceivedMessageSize = MaxMessageSize,
                MaxBufferSize = MaxMessageSize,
                ReaderQuotas = { MaxArrayLength = MaxMessageSize, MaxStringContentLength = MaxMessageSize }
            };
        }
    }
}
