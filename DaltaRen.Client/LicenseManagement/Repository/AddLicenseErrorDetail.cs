/*
 * An immutable record that pairs a license key and customer name with the AddLicenseError that
 * stopped that license from being added. BlacklistedLicenseHandler.ValidateLicenses returns these
 * records.
 */
namespace DaltaRen.Client.LicenseManagement.Repository
{
    using Client.Contract.LicenseManagement;

    public class AddLicenseErrorDetail : IAddLicenseErrorDetail
    {
        private readonly string _licenseKey;
        private readonly string _customerName;
        private readonly AddLicenseError _error;

        /// <summary>
        /// There are no null checks, so each value is stored exactly as passed and returned
        /// unchanged by the read-only properties.
        /// </summary>
        public AddLicenseErrorDetail(string licenseKey, string customerName, AddLicenseError error)
        {
            _licenseKey = licenseKey;
            _customerName = customerName;
            _error = error;
        }

        public string LicenseKey => _licenseKey;
        public string CustomerName => _customerName;
        public AddLicenseError Error => _error;
    }
}
