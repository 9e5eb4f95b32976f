namespace DaltaRen.Client.Bootstrapping.Integration
{
    using DaltaRen.Client.Contract;
    using DaltaRen.Client.Contract.Integration;
    using DaltaRen.Client.Contract.Integration.Device;
    using DaltaRen.Contract.Logging;

    /// <summary>
    /// Wraps the delivered IDrmIntegration. It checks the required members once at construction and
    /// supplies empty license requirements whenever the inner object returns null.
    /// </summary>
    internal class DrmIntegrationWrapper : IDrmIntegration
    {
        private readonly IDrmIntegration drmIntegration;
        private EmptyProductLicenseRequirement productLicenseRequirement;
        private EmptyAddonLicenseRequirementsInfo addonLicenseRequirementInfos;

        public DrmIntegrationWrapper(IDrmIntegration drmIntegration)
        {
            ValidateDrmIntegration(drmIntegration);
            this.drmIntegration = drmIntegration;
        }

        public IDeviceCommunicationFactory DeviceCommunicationFactory => this.drmIntegration.DeviceCommunicationFactory;

        public ILicenseAssignmentConflictResolver LicenseAssignmentConflictResolver => this.drmIntegration.LicenseAssignmentConflictResolver;

        public IEnvironment Environment => this.drmIntegration.Environment;

        public ILoggerFactory LoggerFactory => this.drmIntegration.LoggerFactory;

        public IProductLicenseRequirement ProductLicenseRequirement { get => GetProductLicenseRequirement(); }

        public IAddonLicenseRequirementsInfo AddonLicenseRequirementsInfo { get => GetAddonLicenseRequirementsInfo(); }

        public IWcfClientConfiguration DrmServiceClientConfiguration => this.drmIntegration.DrmServiceClientConfiguration;

        /// <summary>
        /// Only the resolver, device factory and environment are required. LoggerFactory,
        /// DrmServiceClientConfiguration and both license requirement members may be null. These
        /// checks run only once, so a required member that becomes null later passes through
        /// unchecked.
        /// </summary>
        private static void ValidateDrmIntegration(IDrmIntegration drmIntegration)
        {
            if (drmIntegration == null)
            {
                throw new InitializationException("No implementation for the contract DrmIntegration was delivered.");
            }

            if (drmIntegration.LicenseAssignmentConflictResolver == null)
            {
                throw new InitializationException("No implementation for the contract ILicenseAssignmentConflictResolver was provided.");
            }

            if (drmIntegration.DeviceCommunicationFactory == null)
            {
                throw new InitializationException("No implementation for the contract IDeviceCommunicationFactory was provided.");
            }

            if (drmIntegration.Environment == null)
            {
                throw new InitializationException("No implementation for the contract IEnvironment was provided.");
            }
        }

        private IAddonLicenseRequirementsInfo GetAddonLicenseRequirementsInfo()
        {
            // The inner value is read on every access, so a value supplied later takes precedence
            // over the fallback.
            IAddonLicenseRequirementsInfo addonLicenseRequirementsInfo = this.drmIntegration.AddonLicenseRequirementsInfo;
            if (addonLicenseRequirementsInfo != null)
            {
                return addonLicenseRequirementsInfo;
            }

            // The fallback is created lazily and kept, so repeated null results yield the same
            // empty instance.
            if (this.addonLicenseRequirementInfos == null)
            {
                this.addonLicenseRequirementInfos = new EmptyAddonLicenseRequirementsInfo();
            }

            return this.addonLicenseRequirementInfos;
        }

        private IProductLicenseRequirement GetProductLicenseRequirement()
        {
            IProductLicenseRequirement currentProductLicenseRequirement = this.drmIntegration.ProductLicenseRequirement;
            if (currentProductLicenseRequirement != null)
            {
                return currentProductLicenseRequirement;
            }

            // Same lazy fallback as for the addon requirements.
            if (this.productLicenseRequirement == null)
            {
                this.productLicenseRequirement = new EmptyProductLicenseRequirement();
            }

            return this.productLicenseRequirement;
        }
    }
}
