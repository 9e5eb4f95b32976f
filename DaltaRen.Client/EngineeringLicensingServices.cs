using System.ComponentModel.Composition;
using DaltaRen.Client.Contract.Engineering;

namespace DaltaRen.Client
{
    /// <summary>
    /// DRM engineering licensing services giving structured access to the engineering licensing managers.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class EngineeringLicensingServices
    {
        /// <summary>
        /// Composition shares one instance per container, so every importer sees these same three
        /// manager references.
        /// </summary>
        private readonly IAddonLicensingManager addonLicensingManager;
        private readonly IEngineeringLicenseBinder engineeringLicenseBinder;
        private readonly IProductLicensingManager productLicensingManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="EngineeringLicensingServices"/> class.
        /// </summary>
        /// <param name="productLicensingManager">The product licensing service to be used.</param>
        /// <param name="engineeringLicenseBinder">The engineering license binder to be used.</param>
        /// <param name="addonLicensingManager">The add-on licensing service to be used.</param>
        [ImportingConstructor]
        public EngineeringLicensingServices(
            IProductLicensingManager productLicensingManager, IEngineeringLicenseBinder engineeringLicenseBinder, IAddonLicensingManager addonLicensingManager)
        {
            // The references are fixed here and never reassigned, so each property below always
            // returns the instance supplied at construction.
            this.productLicensingManager = productLicensingManager;
            this.engineeringLicenseBinder = engineeringLicenseBinder;
            this.addonLicensingManager = addonLicensingManager;
        }

        /// <summary>
        /// Gets the management service used for managing add-on licenses on customer engineering systems.
        /// </summary>
        public IAddonLicensingManager AddonLicensingManager => this.addonLicensingManager;

        /// <summary>
        /// Gets the service used for binding a license instance to the engineering system.
        /// </summary>
        public IEngineeringLicenseBinder EngineeringLicenseBinder => this.engineeringLicenseBinder;

        /// <summary>
        /// Gets the management service used for managing product licenses on customer engineering systems.
        /// </summary>
        public IProductLicensingManager ProductLicensingManager => this.productLicensingManager;
    }
}
