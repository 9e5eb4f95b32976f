using System;
using System.Threading.Tasks;

namespace DaltaRen.Client.Contract.LicenseManagement.DrmServiceCommunication
{
    /// <summary>
    /// Callers get the outcome through the returned result, while the event carries no data.
    /// </summary>
    public interface ILicenseStatusTrackSynchronizer
    {
        event EventHandler LicenseStatusSynchronized;

        /// <summary>
        /// A caller that awaits this and also listens to LicenseStatusSynchronized must not process
        /// the same sync twice.
        /// </summary>
        Task<TrackSynchronizationResult> SynchronizeLicenseStatusAsync();
    }
}
