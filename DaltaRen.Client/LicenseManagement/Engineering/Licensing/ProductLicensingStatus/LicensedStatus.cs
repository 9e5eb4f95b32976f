/*
 * Immutable status reporting a product as licensed, exposing the short article number and license
 * passed to the constructor.
 */
namespace DaltaRen.Client.LicenseManagement.Engineering.Licensing.ProductLicensingStatus
{
    using DaltaRen.Client.Contract.Engineering;
    using DaltaRen.Client.Contract.LicenseManagement;

    internal class LicensedStatus : IProductLicensingStatus
    {
        private readonly string _shortArticleNumber;
        private readonly ILicense _boundLicense;

        /// <summary>
        /// Arguments are not checked, so null values pass straight through to the properties.
        /// </summary>
        public LicensedStatus(string shortArticleNumber, ILicense boundLicense)
        {
            _shortArticleNumber = shortArticleNumber;
            _boundLicense = boundLicense;
        }

        public string ProductShortArticleNumber => _shortArticleNumber;

        public bool IsProductLicensed => true;

        public ILicense BoundLicense => _boundLicense;
    }
}
