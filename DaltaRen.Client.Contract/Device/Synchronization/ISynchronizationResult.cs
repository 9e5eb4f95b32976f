using System.Collections.Generic;

namespace DaltaRen.Client.Contract.Device.Synchronization
{
    /// <summary>
    /// ISynchronizationResult represents all the result of a device synchronization process
    /// </summary>
    public interface ISynchronizationResult
    {
        /// <summary>
        /// Gets the device synchronization results.
        /// </summary>
        /// <value>
        /// All the device synchronization results.
        /// </value>
        IReadOnlyCollection<IDeviceSynchronizationResult> DeviceSynchronizationResults { get; }
    }
}
