/*
 * Holds the WCF client configuration that LicenseServiceCreator reads when building license
 * service clients.
 */
using DaltaRen.Client.Contract.Integration;

namespace DaltaRen.Client.LicenseManagement.DrmServiceCommunication
{
    internal static class LicenseServiceConfigurationProvider
    {
        public static IWcfClientConfiguration WcfClientConfiguration { get; set; }
    }
}
