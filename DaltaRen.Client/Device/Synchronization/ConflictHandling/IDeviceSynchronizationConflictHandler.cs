using System.Collections.Generic;

namespace DaltaRen.Client.Device.Synchronization.ConflictHandling
{
    /// <summary>
    /// Handlers run by their ExecutionOrder metadata, largest first; returning true stops the
    /// session.
    /// </summary>
    internal interface IDeviceSynchronizationConflictHandler
    {
        /// <summary>
        /// Check and resolve conflicts before upload action
        /// </summary>
        /// <param name="deviceSynchronizationResults">All device synchronization results</param>
        /// <returns>Whether the conflict handling session should be stopped</returns>
        bool HandleConflict(IList<DeviceSynchronizationProcessInfo> deviceSynchronizationResults);
    }
}
