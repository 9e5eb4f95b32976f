/*
 * The outcome of deleting one license. It holds the license and an optional error detail.
 */
namespace DaltaRen.Client.LicenseManagement.Repository
{
    using Client.Contract.LicenseManagement;

    internal class DeleteLicenseResult
    {
        private readonly ILicense _license;
        private readonly DeleteLicenseErrorDetail _errorDetail;

        public DeleteLicenseResult(ILicense license, DeleteLicenseErrorDetail errorDetail = null)
        {
            _license = license;
            _errorDetail = errorDetail;
        }

        public ILicense License => _license;
        public DeleteLicenseErrorDetail ErrorDetail => _errorDetail;
        /// <summary>
        /// Success means only that there is no error detail. For example, new
        /// DeleteLicenseResult(license) reports true, and passing any detail reports false.
        /// </summary>
        public bool IsDeletionSucceeded => ErrorDetail == null;
    }
}
