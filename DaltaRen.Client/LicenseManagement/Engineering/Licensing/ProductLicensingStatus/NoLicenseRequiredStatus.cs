/*
 * Stateless status reporting licensed with an empty article number and no license.
 */
namespace DaltaRen.Client.LicenseManagement.Engineering.Licensing.ProductLicensingStatus
{
    using DaltaRen.Client.Contract.Engineering;
    using DaltaRen.Client.Contract.LicenseManagement;

    internal class NoLicenseRequiredStatus : IProductLicensingStatus
    {
        public string ProductShortArticleNumber => string.Empty;

        /// <summary>
        /// Licensed here does not imply that BoundLicense is non-null.
        /// </summary>
        public bool IsProductLicensed => true;

        public ILicense BoundLicense => null;
    }
}
