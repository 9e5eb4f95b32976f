/*
 * Exposes the license requirements of addon products as one array.
 */
namespace DaltaRen.Client.Contract.Integration
{    
    public interface IAddonLicenseRequirementsInfo
    {
        IAddonLicenseRequirement[] AddonLicenseRequirements { get; }
    }
}
