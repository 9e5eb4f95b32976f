/*
 * An immutable pairing of a license key with the DeleteLicenseError explaining why it could not be
 * deleted. DeleteLicenseResult treats its presence as failure.
 */
namespace DaltaRen.Client.LicenseManagement.Repository
{
    using Client.Contract.LicenseManagement;

    internal class DeleteLicenseErrorDetail : IDeleteLicenseErrorDetail
    {
        private readonly string _licenseKey;
        private readonly DeleteLicenseError _error;
        public DeleteLicenseErrorDetail(string licenseKey, DeleteLicenseError error)
        {
            _licenseKey = licenseKey;
            _error = error;
        }
        public string LicenseKey => _licenseKey;
        public DeleteLicenseError Error => _error;
    }
}
