using System;

namespace DaltaRen.Client.LicenseManagement.DrmServiceCommunication.ServiceProxy
{
    /// <summary>
    /// Thrown if neither the application configuration nor the integration configures the licence service endpoint.
    /// </summary>
    internal class InvalidLicenseServiceConfigurationException : Exception
    {
        public InvalidLicenseServiceConfigurationException() : base("No endpoint of the licence service is configured.")
        {
        }
    }
}
