using System;
using System.Threading.Tasks;

namespace DaltaRen.Client.Contract.Engineering
{
    /// <summary>
    /// Evaluation and licensing status of addon products, each identified by its product key Guid.
    /// Evaluation changes arrive in batches as an array of changed statuses. Licensing changes
    /// arrive one addon at a time through AddonLicensingStatusChanged.
    /// </summary>
    public interface IAddonLicensingManager
    {
        /// <summary>
        /// Occurs when one or more products has an EvaluationStatus changed.
        /// Will be triggered every time <see cref="IProductLicensingManager.UpdateRemainingEvaluationPeriodAsync"/> is called
        /// and updates the addon evaluation state.
        /// </summary>
        event EventHandler<AddonEvaluationStatusChangedEventArgs> AddonEvaluationStatusChanged;

        /// <summary>
        /// Occurs when an addon has a different licensing status.
        /// </summary>
        event EventHandler<AddonLicensingStatusChangedEventArgs> AddonLicensingStatusChanged;

        /// <summary>
        /// Starts the evaluation mode for an addon.
        /// </summary>
        /// <param name="productKey">identifer for the addon product</param>
        Task StartEvaluationAsync(Guid productKey);

        /// <summary>
        /// Gets an AddOn Evaluation status.
        /// </summary>
        /// <param name="productKey">Identifier for the addon product</param>
        /// <returns>A Product Evaluation Status</returns>
        IAddonEvaluationStatus GetAddOnEvaluationStatus(Guid productKey);

        /// <summary>
        /// Gets a product licensing status.
        /// </summary>
        /// <param name="productKey">Identifier for the addon product</param>
        IAddonLicensingStatus GetAddonLicensingStatus(Guid productKey);
    }
}
