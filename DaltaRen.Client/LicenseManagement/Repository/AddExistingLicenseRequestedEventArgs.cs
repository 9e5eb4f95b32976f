/*
 * Event data for adding a license that already exists. A subscriber can set Handled and supply its
 * own AddLicenseError through the two writable properties.
 */
namespace DaltaRen.Client.LicenseManagement.Repository
{
    using System;
    using Client.Contract.LicenseManagement;

    internal class AddExistingLicenseRequestedEventArgs : EventArgs
    {
        private readonly ILicense _existingLicense;
        public AddExistingLicenseRequestedEventArgs(ILicense existingLicense)
        {
            _existingLicense = existingLicense;
        }

        public ILicense ExistingLicense => _existingLicense;
        public bool Handled { get; set; }
        public AddLicenseError CustomizedAddLicenseError { get; set; }
    }
}
