/*
 * Immutable pair of license key and customer name, fixed by the constructor; the customer name
 * defaults to an empty string.
 */
namespace DaltaRen.Client.Cryptography
{
    internal class DeviceLicenseData
    {
        private readonly string _customerName;

        private readonly string _licenseKey;
        public DeviceLicenseData(string licenseKey, string customerName = "")
        {
            _licenseKey = licenseKey;
            _customerName = customerName;
        }

        public string LicenseKey => _licenseKey;
        public string CustomerName => _customerName;
    }
}
