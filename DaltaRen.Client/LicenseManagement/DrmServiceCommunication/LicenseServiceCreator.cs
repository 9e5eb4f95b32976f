using System;
using System.ComponentModel.Composition;
using DaltaRen.Client.Contract.Integration;
using DaltaRen.Client.LicenseManagement.DrmServiceCommunication.ServiceProxy;
using DaltaRen.Shared.Infrastructure.ServiceContract;

namespace DaltaRen.Client.LicenseManagement.DrmServiceCommunication
{
    [Export(typeof(ILicenseServiceCreator))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class LicenseServiceCreator : ILicenseServiceCreator
    {
        private static bool _isDefaultServiceProxyUsed = true;
        private static readonly IWcfClientConfiguration WcfClientConfigurationField = LicenseServiceConfigurationProvider.WcfClientConfiguration;

        public ILicenseService CreateLicenseService()
        {
            return GetLicenseService();
        }

        private static ILicenseService GetLicenseService()
        {
            LicenseServiceClient licenseServiceClient;
            try
            {
                licenseServiceClient = _isDefaultServiceProxyUsed ? new LicenseServiceClient() : new LicenseServiceClient(WcfClientConfigurationField);
            }
            catch (InvalidOperationException)
            {
                _isDefaultServiceProxyUsed = false;

                if (WcfClientConfigurationField == null)
                {
                    throw new InvalidLicenseServiceConfigurationException();
                }
                licenseServiceClient = new LicenseServiceClient(WcfClientConfigurationField);
            }
            return GetLicenseServiceProxy(licenseServiceClient);
        }

        private static ILicenseService GetLicenseServiceProxy(LicenseServiceClient licenseServiceClient)
        {
            var dispatchProxy = ServiceDispatchProxy<LicenseServiceClient, ILicenseService>.Create(licenseServiceClient);
            return dispatchProxy;
        }
    }
}
