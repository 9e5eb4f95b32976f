using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DaltaRen.Client.Contract.LicenseManagement.DrmServiceCommunication
{
    /// <summary>
    /// Offers a synchronous lookup next to an asynchronous server sync, so lookups never wait for
    /// the network themselves.
    /// </summary>
    public interface ILicenseBlacklistManager
    {
        /// <summary>
        /// Checks whether the given license is blocked.
        /// </summary>
        /// <param name="licenseKey">16 digit license key to be checked.</param>
        /// <returns>True, if the license is known to be blocked, otherwise false.</returns>
        bool IsLicenseBlocked(string licenseKey);

        /// <summary>
        /// Subscribers are notified through this event rather than through the task returned by
        /// SynchronizeLicenseBlacklistAsync.
        /// </summary>
        event EventHandler<BlackListSynchronizedEventArgs> BlackListSynchronized;

        Task SynchronizeLicenseBlacklistAsync();


        IReadOnlyCollection<BlockedLicense> BlockedLicenses { get; }
    }
}
