using System;

namespace DaltaRen.Client.Contract.Integration
{
    /// <summary>
    /// Contains information about a license requirement for a product.
    /// </summary>
    public interface IProductLicenseRequirement
    {
        /// <summary>
        /// Gets the short OBLERIO article number of the product.
        /// </summary>
        string ShortArticleNumber { get; }

        /// <summary>
        /// If ExpirationDateMode is set for the project.
        /// </summary>
        bool IsExpirationDateMode { get; }

        /// <summary>
        /// Gets the expiration date of the license requirement.
        /// If the product does not require a license, DateTime.MaxValue will be set.
        /// </summary>
        /// <value>
        /// The expiration date.
        /// </value>
        DateTime ExpirationDate { get; }
    }
}
