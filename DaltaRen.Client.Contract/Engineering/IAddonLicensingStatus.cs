using System;

namespace DaltaRen.Client.Contract.Engineering
{
    /// <summary>
    /// Interface for applications which may bind license keys to activate the commissioning mode of product related addons.
    /// </summary>
    public interface IAddonLicensingStatus : IProductLicensingStatus
    {
        /// <summary>
        /// Product Id
        /// </summary>
        Guid ProductKey { get; }
    }
}
