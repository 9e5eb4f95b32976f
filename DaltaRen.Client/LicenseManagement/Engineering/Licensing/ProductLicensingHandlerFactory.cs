namespace DaltaRen.Client.LicenseManagement.Engineering.Licensing
{
    using System;
    using System.ComponentModel.Composition;
    using System.Threading.Tasks;
    using DaltaRen.Client.Composition;
    using DaltaRen.Client.Contract;
    using DaltaRen.Client.Contract.Engineering;
    using DaltaRen.Client.Contract.Engineering.SystemInteraction;
    using DaltaRen.Client.Contract.Integration;
    using DaltaRen.Client.FileLock;
    using DaltaRen.Client.LicenseManagement.DrmServiceCommunication;
    using DaltaRen.Client.LicenseManagement.Repository;
    using DaltaRen.Contract.Logging;
    using DaltaRen.Shared.Infrastructure.License;
    using ILicenseFormatter = DaltaRen.Client.Contract.LicenseManagement.ILicenseFormatter;

    /// <summary>
    /// Factory implementation for creating instances of <see cref="IProductLicensingHandler"/>.
    /// </summary>
    [Export(typeof(IProductLicensingHandlerFactory))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class ProductLicensingHandlerFactory : IProductLicensingHandlerFactory
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILicenseStatusSynchronizer _licenseStatusSynchronizer;
        private readonly ILicenseRepositoryExtended _licenseRepository;
        private readonly IHardwareInfoDetector _hardwareInfoDetector;
        private readonly ILicenseFormatter _licenseFormatter;
        private readonly IEngineeringLicenseBinder _engineeringLicenseBinder;
        private readonly IReenterEngineeringLicenseHandler _reenterEngineeringLicenseHandler;
        private readonly IDrmFileLocker _fileLocker;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductLicensingHandlerFactory"/> class.
        /// </summary>
        /// <param name="licenseRepository">
        /// Instance used to read the license used by the product.
        /// </param>
        /// <param name="hardwareInfoDetector">
        /// Used to compare the hardware fingerprint of the license with the actual system the product is running on.
        /// </param>
        /// <param name="engineeringLicenseBinder">
        /// Instance to handle the full flow of license binding from the perspective of engineering level license management.
        /// </param>
        /// <param name="reenterEngineeringLicenseHandler">
        /// Instance to handle the full flow of license reentering from the perspective of engineering level license management.
        /// </param>
        /// <param name="licenseStatusSynchronizer">
        /// Instance used to synchronizer license data between different components that work with the license repository.
        /// </param>
        [ImportingConstructor]
        public ProductLicensingHandlerFactory(
            ICommonComponentProvider commonComponentProvider,
            ILicenseRepositoryExtended licenseRepository,
            IHardwareInfoDetector hardwareInfoDetector,
            IEngineeringLicenseBinder engineeringLicenseBinder,
            IReenterEngineeringLicenseHandler reenterEngineeringLicenseHandler,
            ILicenseStatusSynchronizer licenseStatusSynchronizer)
        {
            _loggerFactory = commonComponentProvider.LoggerFactory;
            _licenseStatusSynchronizer = licenseStatusSynchronizer;
            _licenseRepository = licenseRepository;
            _hardwareInfoDetector = hardwareInfoDetector;
            _licenseFormatter = commonComponentProvider.LicenseFormatter;
            _engineeringLicenseBinder = engineeringLicenseBinder;
            _reenterEngineeringLicenseHandler = reenterEngineeringLicenseHandler;
            _fileLocker = commonComponentProvider.DrmFileLocker;
        }

        /// <summary>
        /// Creates a new <see cref="IProductLicensingHandler"/> instance
        /// used to handle the licensing for add-ons based on the given add-on license requirement.
        /// </summary>
        /// <param name="licenseRequest">
        /// The add-on license requirement to base the licensing handling instance on.
        /// </param>
        /// <returns>
        /// A <see cref="Task{IProductLicensingHandler}"/> instance providing
        /// an <see cref="IProductLicensingHandler"/> implementation handling add-on licensing.
        /// </returns>
        public Task<IProductLicensingHandler> CreateAddonLicensingHandlerInstanceAsync(IAddonLicenseRequirement licenseRequest)
        {
            string shortArticleNumber = licenseRequest.ShortArticleNumber;
            if (!IsShortArticleNumberValid(shortArticleNumber))
            {
                throw new InvalidShortArticleNumberException($"The product key '{licenseRequest.ProductKey}'"
                                                             + $" supplied by the add-on license requirement is malformed with a resulting short article number of '{shortArticleNumber}'");
            }

            return CreateHandlerInstanceInternalAsync(shortArticleNumber);
        }

        /// <summary>
        /// Creates a new <see cref="IProductLicensingHandler"/> instance used to handle the licensing for products.
        /// </summary>
        /// <returns>
        /// A <see cref="Task{IProductLicensingHandler}"/> instance providing
        /// an <see cref="IProductLicensingHandler"/> implementation handling product licensing.
        /// </returns>
        public Task<IProductLicensingHandler> CreateProductLicensingHandlerInstanceAsync(string shortArticleNumber)
        {
            if (!string.IsNullOrEmpty(shortArticleNumber) && !IsShortArticleNumberValid(shortArticleNumber))
            {
                throw new InvalidShortArticleNumberException("The short article number '" + shortArticleNumber + "' is malformed.");
            }

            return CreateHandlerInstanceInternalAsync(shortArticleNumber);
        }

        private static bool IsShortArticleNumberValid(string shortArticleNumber)
        {
            if (string.IsNullOrWhiteSpace(shortArticleNumber))
            {
                return false;
            }

            return System.Text.RegularExpressions.Regex.IsMatch(shortArticleNumber, AddonLicenseConstants.ShortArticleNumberRegex, System.Text.RegularExpressions.RegexOptions.Compiled);
        }

        private async Task<IProductLicensingHandler> CreateHandlerInstanceInternalAsync(string shortArticleNumber)
        {
            var productLicensingHandler = new ProductLicensingHandler(
                _licenseRepository,
                _hardwareInfoDetector,
                _licenseFormatter,
                _engineeringLicenseBinder,
                _reenterEngineeringLicenseHandler,
                _fileLocker,
                _loggerFactory,
                _licenseStatusSynchronizer
            );
            await productLicensingHandler.InitializeAsync(shortArticleNumber).ConfigureAwait(false);

            return productLicensingHandler;
        }
    }
}
