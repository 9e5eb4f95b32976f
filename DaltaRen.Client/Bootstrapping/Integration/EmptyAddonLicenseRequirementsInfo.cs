namespace DaltaRen.Client.Bootstrapping.Integration
{
    using DaltaRen.Client.Contract.Integration;

    /// <summary>
    /// Fallback meaning no addon requirements. The array is empty rather than null, so callers can
    /// iterate it without a check.
    /// </summary>
    internal class EmptyAddonLicenseRequirementsInfo : IAddonLicenseRequirementsInfo
    {
        private readonly IAddonLicenseRequirement[] addonLicenseRequirementInfos;

        public EmptyAddonLicenseRequirementsInfo()
        {
            this.addonLicenseRequirementInfos = System.Array.Empty<IAddonLicenseRequirement>();
        }

        public IAddonLicenseRequirement[] AddonLicenseRequirements => this.addonLicenseRequirementInfos;
    }
}
