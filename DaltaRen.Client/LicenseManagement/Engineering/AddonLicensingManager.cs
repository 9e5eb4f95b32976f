/*
 * Tracks add-on evaluation and licensing: evaluation calls and their event are passed straight to
 * the evaluation manager, while licensing status comes from one handler per add-on license
 * requirement reported by the DRM integration. InitializeAsync first unsubscribes and discards any
 * earlier handlers, then creates a handler for each requirement that has both a product key and a
 * short article number, subscribes to its status changes and stores it in a map keyed by
 * requirement. Status queries and change notifications both search that map and wrap the handler's
 * current status in an AddonLicensingStatus snapshot tagged with the product key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DaltaRen.Client.Bootstrapping;
using DaltaRen.Client.Contract.Engineering;
using DaltaRen.Client.Contract.Integration;
using DaltaRen.Client.LicenseManagement.Engineering.Evaluation;
using DaltaRen.Client.LicenseManagement.Engineering.Licensing;

using MEF = System.ComponentModel.Composition;

namespace DaltaRen.Client.LicenseManagement.Engineering
{
    [MEF.PartCreationPolicy(MEF.CreationPolicy.Shared)]
    [MEF.Export(typeof(IInitializable))]
    [MEF.Export(typeof(IAddonLicensingManager))]
    internal class AddonLicensingManager : IAddonLicensingManager, IInitializable
    {
        /// <summary>
        /// The accessors add and remove subscribers directly on the evaluation manager's event, so
        /// this class never raises it itself.
        /// </summary>
        public event EventHandler<AddonEvaluationStatusChangedEventArgs> AddonEvaluationStatusChanged
        {
            add { _addonEvaluationManager.AddonEvaluationStatusChanged += value; }
            remove { _addonEvaluationManager.AddonEvaluationStatusChanged -= value; }
        }

        public event EventHandler<AddonLicensingStatusChangedEventArgs> AddonLicensingStatusChanged;

        [MEF.ImportingConstructor]
        public AddonLicensingManager(
            IAddonEvaluationManager addonEvaluationManager,
            IProductLicensingHandlerFactory productLicensingHandlerFactory,
            IDrmIntegration drmIntegration)
        {
            _addonEvaluationManager = addonEvaluationManager;
            _productLicensingHandlerFactory = productLicensingHandlerFactory;
            _drmIntegration = drmIntegration;

            _productLicensingHandlerMap = new Dictionary<IAddonLicenseRequirement, IProductLicensingHandler>();
        }

        public int Priority => 2;

        public Task StartEvaluationAsync(Guid productKey)
        {
            return _addonEvaluationManager.StartEvaluationAsync(productKey);
        }

        public IAddonEvaluationStatus GetAddOnEvaluationStatus(Guid productKey)
        {
            return _addonEvaluationManager.GetAddOnEvaluationStatus(productKey);
        }

        public IAddonLicensingStatus GetAddonLicensingStatus(Guid productKey)
        {
            // Linear search by product key; when nothing matches, FirstOrDefault yields a default
            // pair whose Key is null, which the next check relies on. If two requirements share a
            // product key, the first in enumeration order wins.
            var addonEntry = _productLicensingHandlerMap
                .FirstOrDefault(pair => pair.Key.ProductKey == productKey);

            if (addonEntry.Key == null)
            {
                // Reached before initialization or for an add-on skipped during initialization,
                // since it then has no handler.
                return new AddonLicensingStatus(productKey, new Licensing.ProductLicensingStatus.UnknownAddonStatus());
            }

            return new AddonLicensingStatus(productKey, addonEntry.Value.CurrentProductLicensingStatus);
        }

        public Task InitializeAsync()
        {
            // Clearing first means a repeated initialization detaches the old handlers and starts
            // from an empty map instead of adding to it.
            ResetProductLicensingHandlerMap();

            return InitializeProductLicensingHandlerMapAsync();
        }

        private async Task InitializeProductLicensingHandlerMapAsync()
        {
            foreach (var addonLicenseRequirement in _drmIntegration.AddonLicenseRequirementsInfo
                                                                   .AddonLicenseRequirements)
            {
                // no product key or short article number => skip
                if (addonLicenseRequirement.ProductKey == Guid.Empty ||
                    string.IsNullOrWhiteSpace(addonLicenseRequirement.ShortArticleNumber))
                {
                    continue;
                }

                // Handlers are created one after another, each awaited before the next; with
                // ConfigureAwait(false) the rest of the loop, including the map additions, may run
                // off the caller's context.
                var productLicensingHandler = await _productLicensingHandlerFactory
                    .CreateAddonLicensingHandlerInstanceAsync(addonLicenseRequirement)
                    .ConfigureAwait(false);

                // Subscribing happens before the handler is stored, so a change raised in between
                // finds no map entry and is dropped by the null-key check in
                // OnProductLicensingStatusChanged.
                productLicensingHandler.ProductLicensingStatusChanged
                    += OnProductLicensingStatusChanged;

                _productLicensingHandlerMap.Add(addonLicenseRequirement, productLicensingHandler);
            }
        }

        private void ResetProductLicensingHandlerMap()
        {
            foreach (var productHandlerEntry in _productLicensingHandlerMap)
            {
                // Detaching keeps discarded handlers from still raising
                // AddonLicensingStatusChanged through this instance.
                productHandlerEntry.Value.ProductLicensingStatusChanged
                    -= OnProductLicensingStatusChanged;
            }

            _productLicensingHandlerMap.Clear();
        }

        private void OnProductLicensingStatusChanged(object sender, EventArgs eventArgs)
        {
            // Only events whose sender is the handler itself are handled; any other sender is
            // ignored.
            if (!(sender is IProductLicensingHandler productLicensingHandler))
            {
                return;
            }

            // Reverse lookup by handler reference recovers the requirement, and from it the
            // product key.
            var addonLicenseEntry = _productLicensingHandlerMap.FirstOrDefault(pair =>
                pair.Value == productLicensingHandler);

            if (addonLicenseEntry.Key == null) // async event may come after handlers were reset -> ignore
            {
                return;
            }

            var addonLicensingStatus = new AddonLicensingStatus(addonLicenseEntry.Key.ProductKey,
                                                                productLicensingHandler.CurrentProductLicensingStatus);

            // The event is raised on whatever thread the handler raised its own event, and is
            // skipped when there are no subscribers.
            AddonLicensingStatusChanged?.Invoke(this,
                new AddonLicensingStatusChangedEventArgs(addonLicensingStatus));
        }

        private readonly IAddonEvaluationManager _addonEvaluationManager;
        private readonly IProductLicensingHandlerFactory _productLicensingHandlerFactory;
        private readonly IDrmIntegration _drmIntegration;
        private readonly Dictionary<IAddonLicenseRequirement, IProductLicensingHandler> _productLicensingHandlerMap;
    }

    /// <summary>
    /// Immutable snapshot: values are copied out of the status in the constructor, so later changes
    /// reported by the handler need a new instance.
    /// </summary>
    internal class AddonLicensingStatus : IAddonLicensingStatus
    {
        public AddonLicensingStatus(Guid addonKey, IProductLicensingStatus productLicensingStatus)
        {
            // The key comes from the caller rather than from the status object, which only
            // supplies the article number, licensed flag and bound license.
            _productKey = addonKey;
            _productShortArticleNumber = productLicensingStatus.ProductShortArticleNumber;
            _isProductLicensed = productLicensingStatus.IsProductLicensed;
            _boundLicense = productLicensingStatus.BoundLicense;
        }

        public string ProductShortArticleNumber => _productShortArticleNumber;

        public bool IsProductLicensed => _isProductLicensed;

        public Contract.LicenseManagement.ILicense BoundLicense => _boundLicense;

        public Guid ProductKey => _productKey;

        private readonly string _productShortArticleNumber;
        private readonly bool _isProductLicensed;
        private readonly Contract.LicenseManagement.ILicense _boundLicense;
        private readonly Guid _productKey;
    }
}
