/*
 * Stateless status reporting not licensed, with an empty article number and no bound license.
 */
namespace DaltaRen.Client.LicenseManagement.Engineering.Licensing.ProductLicensingStatus
{
    using DaltaRen.Client.Contract.Engineering;
    using DaltaRen.Client.Contract.LicenseManagement;

    internal class UnknownAddonStatus : IProductLicensingStatus
    {
        /// <summary>
        /// Always empty, unlike NotLicensedStatus, which keeps the number it is given.
        /// </summary>
        public string ProductShortArticleNumber => string.Empty;

        public bool IsProductLicensed => false;

        public ILicense BoundLicense => null;
    }
}
