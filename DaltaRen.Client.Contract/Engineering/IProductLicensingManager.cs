using System;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.Device;

namespace DaltaRen.Client.Contract.Engineering
{
    /// <summary>
    /// Interface for applications which may bind license keys to activate evaluation mode of
    /// the product.
    /// </summary>
    public interface IProductLicensingManager
    {
        /// <summary>
        /// Occurs when the EvaluationStatus is changed. Which can happen when
        /// <see cref="UpdateRemainingEvaluationPeriodAsync"/> is called and updates the evaluation status information.
        /// </summary>
        event EventHandler EvaluationStatusChanged;

        /// <summary>
        /// Occurs when the product licensing status is changed.
        /// </summary>
        event EventHandler ProductLicensingStatusChanged;

        /// <summary>
        /// Gets the current product licensing status.
        /// </summary>
        IProductLicensingStatus CurrentProductLicensingStatus { get; }

        /// <summary>
        /// Gets the current product evaluation status.
        /// </summary>
        IProductEvaluationStatus CurrentProductEvaluationStatus { get; }

        /// <summary>
        /// Synchronizes the current evaluation period of SoftNet<reg> Automation Tool with the DRM and updates the <see cref="CurrentProductEvaluationStatus"/>.
        /// Product evaluation period can only updated if the product status is not commissioning mode.
        /// Must be called before DRM window opens.
        /// </summary>
        Task UpdateRemainingEvaluationPeriodAsync();
    }
}
