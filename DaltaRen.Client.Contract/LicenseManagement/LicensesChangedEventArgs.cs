using System;
using System.Collections.Generic;
using System.Linq;

namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// Event args for license repository licenses changed event.
    /// </summary>
    public class LicensesChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the affected license collection.
        /// </summary>
        /// <value>
        /// The license collection.
        /// </value>
        public IReadOnlyCollection<ILicense> AffectedLicenses { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LicensesChangedEventArgs"/> class.
        /// </summary>
        /// <param name="affectedLicenses">The affected license collection.</param>
        public LicensesChangedEventArgs(IEnumerable<ILicense> affectedLicenses)
        {
            // Copying to an array fixes the affected set for every handler, even if the caller's
            // source later changes. A null argument throws ArgumentNullException.
            AffectedLicenses = affectedLicenses.ToArray();
        }
    }
}
