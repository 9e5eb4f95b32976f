/*
 * Gathers what a host product supplies to the DRM client: device communication, conflict
 * resolution, environment data, logging, product and addon license requirements, and service
 * client settings.
 */
namespace DaltaRen.Client.Contract.Integration
{
    using DaltaRen.Contract.Logging;

    /// <summary>
    /// Containts information about product and the environment.
    /// </summary>
    public interface IDrmIntegration
    {
        Device.IDeviceCommunicationFactory DeviceCommunicationFactory { get; }
        Device.ILicenseAssignmentConflictResolver LicenseAssignmentConflictResolver { get; }
        IEnvironment Environment { get; }
        ILoggerFactory LoggerFactory { get; }
        IProductLicenseRequirement ProductLicenseRequirement { get; }   
        IAddonLicenseRequirementsInfo AddonLicenseRequirementsInfo { get; }
        /// <summary>
        /// Endpoint and timeouts for the DRM service client.
        /// </summary>
        IWcfClientConfiguration DrmServiceClientConfiguration { get; }
    }
}
