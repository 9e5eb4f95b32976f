/*
 * Creates ILicenseService instances by building a LicenseServiceClient and wrapping it in a
 * ServiceDispatchProxy. The parameterless client constructor is tried first. Once it throws
 * InvalidOperationException, a static flag switches every later call to the client built from the
 * WCF configuration held in LicenseServiceConfigurationProvider.
 */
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
        /// <summary>
        /// Shared across all instances. It starts true and only ever goes to false, after which the
        /// parameterless client is never tried again.
        /// </summary>
        private static bool _isDefaultServiceProxyUsed = true;
        /// <summary>
        /// Read once when the type initializes, so the provider's configuration must be set before
        /// this class is first used; later assignments to the provider are not seen here.
        /// </summary>
        private static readonly IWcfClientConfiguration _wcfClientConfiguration = LicenseServiceConfigurationProvider.WcfClientConfiguration;

        public ILicenseService CreateLicenseService()
        {
            return GetLicenseService();
        }

        private static ILicenseService GetLicenseService()
        {
            LicenseServiceClient licenseServiceClient;
            try
            {
                licenseServiceClient = _isDefaultServiceProxyUsed ? new LicenseServiceClient() : new LicenseServiceClient(_wcfClientConfiguration);
            }
            catch (InvalidOperationException)
            {
                _isDefaultServiceProxyUsed = false;

                // Without a configuration there is no fallback left, so the failure surfaces as
                // InvalidLicenseServiceConfigurationException instead of the original
                // InvalidOperationException.
                if (_wcfClientConfiguration == null)
                {
                    throw new InvalidLicenseServiceConfigurationException();
                }
                licenseServiceClient = new LicenseServiceClient(_wcfClientConfiguration);
            }
            return GetLicenseServiceProxy(licenseServiceClient);
        }

        private static ILicenseService GetLicenseServiceProxy(LicenseServiceClient licenseServiceClient)
        {
            return ServiceDispatchProxy<LicenseServiceClient, ILicenseService>.Create(licenseServiceClient);
        }
    }
}
