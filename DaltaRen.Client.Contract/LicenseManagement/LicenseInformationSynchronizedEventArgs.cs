/*
 * Event data for synchronized license information; one constructor takes a whole collection, and
 * the other wraps a single item in a one-element list.
 */
using System;
using System.Collections.Generic;

namespace DaltaRen.Client.Contract.LicenseManagement
{
    public class LicenseInformationSynchronizedEventArgs : EventArgs
    {
        public IReadOnlyCollection<LicenseInformation> SynchronizedLicenseInformationCollection { get; }

        public LicenseInformationSynchronizedEventArgs(
            IReadOnlyCollection<LicenseInformation> synchronizedLicenseInformationCollection)
        {
            // Stored by reference without a copy.
            SynchronizedLicenseInformationCollection = synchronizedLicenseInformationCollection;
        }

        /// <summary>
        /// A null argument still gives a one-element list that holds null.
        /// </summary>
        public LicenseInformationSynchronizedEventArgs(LicenseInformation synchronizedLicenseInformation) : this(
            new List<LicenseInformation>() {synchronizedLicenseInformation})
        {
        }
    }
}
