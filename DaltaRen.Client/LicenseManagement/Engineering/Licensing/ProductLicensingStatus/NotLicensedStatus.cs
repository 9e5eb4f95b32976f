/*
 * Status reporting a product as not licensed for a given short article number, with no bound
 * license.
 */
namespace DaltaRen.Client.LicenseManagement.Engineering.Licensing.ProductLicensingStatus
{
    using DaltaRen.Client.Contract.Engineering;
    using DaltaRen.Client.Contract.LicenseManagement;

    internal class NotLicensedStatus : IProductLicensingStatus
    {
        private readonly string _shortArticleNumber;

        /// <summary>
        /// Initializes a new instance of the <see cref="NotLicensedStatus"/> class.
        /// </summary>
        public NotLicensedStatus(string shortArticleNumber)
        {
            // A null article number is stored as an empty string, so ProductShortArticleNumber
            // never returns null.
            _shortArticleNumber = shortArticleNumber ?? string.Empty;
        }

        public string ProductShortArticleNumber => _shortArticleNumber;

        public bool IsProductLicensed => false;

        public ILicense BoundLicense => null;
    }
}
