using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Contract.Engineering
{
    /// <summary>
    /// Interface for applications which may bind license keys to activate and see the commissioning mode of the product.
    /// </summary>
    public interface IProductLicensingStatus
    {
        /// <summary>
        /// Gets the short OBLERIO article number of the product.
        /// </summary>
        string ProductShortArticleNumber { get; }

        /// <summary>
        /// Gets a value indicating whether is product licensed (to operate the product without related limitation).
        /// </summary>
        bool IsProductLicensed { get; }

        /// <summary>
        /// Gets the license which causes the product license state.
        /// </summary>
        ILicense BoundLicense { get; }
    }
}
