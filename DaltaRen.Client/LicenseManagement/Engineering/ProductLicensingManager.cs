/*
 * Gives callers one place for the current product's evaluation and licensing state. Evaluation
 * members forward straight to the evaluation manager. Licensing members forward to a handler that
 * InitializeAsync builds from the factory using the product's short article number. Until
 * InitializeAsync completes, that handler field is null, so reading CurrentProductLicensingStatus
 * or subscribing to ProductLicensingStatusChanged must wait for it.
 */
using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using DaltaRen.Client.Bootstrapping;
using DaltaRen.Client.Contract.Engineering;
using DaltaRen.Client.Contract.Integration;
using DaltaRen.Client.LicenseManagement.Engineering.Evaluation;
using DaltaRen.Client.LicenseManagement.Engineering.Licensing;
using DaltaRen.Contract.Logging;

namespace DaltaRen.Client.LicenseManagement.Engineering
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IProductLicensingManager))]
    [Export(typeof(IInitializable))]
    internal class ProductLicensingManager : IProductLicensingManager, IInitializable
    {
        private readonly IProductLicenseRequirement _productLicenseRequirement;

        private readonly IProductEvaluationManager _productEvaluationManager;

        private readonly IProductLicensingHandlerFactory _productLicensingHandlerFactory;

        private readonly ILogger _logger;

        /// <summary>
        /// Assigned only by InitializeAsync; each call replaces it with a new instance from the
        /// factory.
        /// </summary>
        private IProductLicensingHandler _currentProductLicensingHandler;

        [ImportingConstructor]
        public ProductLicensingManager(
            IProductLicenseRequirement productLicenseRequirement,
            IProductEvaluationManager productEvaluationManager,
            IProductLicensingHandlerFactory productLicensingHandlerFactory,
            ILoggerFactory loggerFactory)
        {
            _productLicenseRequirement = productLicenseRequirement;
            _productEvaluationManager = productEvaluationManager;
            _productLicensingHandlerFactory = productLicensingHandlerFactory;
            _logger = loggerFactory.GetLogger(typeof(ProductLicensingManager));
        }

        public event EventHandler EvaluationStatusChanged
        {
            // Handlers are stored on the evaluation manager itself, so this class keeps no list of
            // subscribers.
            add => _productEvaluationManager.EvaluationStatusChanged += value;
            remove => _productEvaluationManager.EvaluationStatusChanged -= value;
        }

        public event EventHandler ProductLicensingStatusChanged
        {
            // Subscribers attach to whichever handler is present when they subscribe; if
            // InitializeAsync runs again they stay on the old instance, and a later unsubscribe
            // goes to the new one.
            add => _currentProductLicensingHandler.ProductLicensingStatusChanged += value;
            remove => _currentProductLicensingHandler.ProductLicensingStatusChanged -= value;
        }

        public IProductEvaluationStatus CurrentProductEvaluationStatus => _productEvaluationManager.CurrentProductEvaluationStatus;

        public IProductLicensingStatus CurrentProductLicensingStatus => _currentProductLicensingHandler.CurrentProductLicensingStatus;

        public int Priority => 2;

        public async Task InitializeAsync()
        {
            // The short article number is read once, logged, and passed to the factory unchanged,
            // even when it is null or blank.
            var shortArticleNumber = _productLicenseRequirement.ShortArticleNumber;
            LogUsedShortArticleNumber(shortArticleNumber);
            _currentProductLicensingHandler = await _productLicensingHandlerFactory.CreateProductLicensingHandlerInstanceAsync(shortArticleNumber).ConfigureAwait(false);
        }

        public Task UpdateRemainingEvaluationPeriodAsync()
        {
            // The task is returned without awaiting, so any exception surfaces where the caller
            // awaits it.
            return _productEvaluationManager.UpdateRemainingEvaluationPeriodAsync();
        }

        private void LogUsedShortArticleNumber(string shortArticleNumber)
        {
            // Null, empty and whitespace-only values all log the unassigned message rather than a
            // blank number.
            if (string.IsNullOrWhiteSpace(shortArticleNumber))
            {
                _logger.Info("The short article number of the product is not assigned");
            }
            else
            {
                _logger.InfoFormat("The short article number of the product is {0}", shortArticleNumber);    
            }
        }
    }
}
