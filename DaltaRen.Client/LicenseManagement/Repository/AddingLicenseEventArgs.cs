/*
 * Event data that hands a batch of AddingLicense wrappers to subscribers. The collection is
 * read-only, but each wrapper's flag and model can still change.
 */
namespace DaltaRen.Client.LicenseManagement.Repository
{
    using System;
    using System.Collections.Generic;

    internal class AddingLicenseEventArgs : EventArgs
    {
        private readonly IReadOnlyCollection<AddingLicense> _licenses;
        public AddingLicenseEventArgs(IReadOnlyCollection<AddingLicense> licenses)
        {
            _licenses = licenses;
        }

        public IReadOnlyCollection<AddingLicense> Licenses => _licenses;
    }
}
