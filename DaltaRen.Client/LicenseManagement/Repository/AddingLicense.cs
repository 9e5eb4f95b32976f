/*
 * Wraps a license model that is about to be added, together with a PreventAdding flag that
 * subscribers can set. The flag starts as false.
 */
namespace DaltaRen.Client.LicenseManagement.Repository
{
    using ContractModels;

    internal class AddingLicense
    {
        private readonly LicenseModel _license;
        private bool _preventAdding;

        public AddingLicense(LicenseModel license)
        {
            _license = license;
        }

        public bool PreventAdding
        {
            get => _preventAdding;
            set => _preventAdding = value;
        }

        /// <summary>
        /// This returns the same model instance, so a handler's changes, such as the blocking done
        /// by BlacklistedLicenseHandler, apply to the license itself.
        /// </summary>
        public LicenseModel License => _license;
    }
}
