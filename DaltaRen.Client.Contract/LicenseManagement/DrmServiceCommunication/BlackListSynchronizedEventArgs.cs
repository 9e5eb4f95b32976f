/*
 * Event data listing the licenses newly reported as blocked after blacklist synchronization.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaltaRen.Client.Contract.LicenseManagement.DrmServiceCommunication
{
    public class BlackListSynchronizedEventArgs : EventArgs
    {
        public IReadOnlyCollection<BlockedLicense> NewlyBlockedLicenses { get; }

        public BlackListSynchronizedEventArgs(IEnumerable<BlockedLicense> newlyBlockedLicenses)
        {
            // Copied into an array, so later changes to the source sequence don't show here.
            NewlyBlockedLicenses = newlyBlockedLicenses.ToArray();
        }
    }
}
