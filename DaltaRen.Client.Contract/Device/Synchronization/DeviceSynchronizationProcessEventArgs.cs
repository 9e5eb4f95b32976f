using System;
using System.Collections.Generic;
using System.Linq;

namespace DaltaRen.Client.Contract.Device.Synchronization
{
    /// <summary>
    /// Represents the data of the device synchronization progress,
    /// It is maybe the synchronization result of the record
    /// </summary>
    public class DeviceSynchronizationProcessEventArgs : EventArgs
    {
        public IReadOnlyCollection<IDeviceSynchronizationProcessInfo> SynchronizationProcessInfoCollection { get; }

        public DeviceSynchronizationProcessEventArgs(
            IEnumerable<IDeviceSynchronizationProcessInfo> synchronizationProcessInfoCollection)
        {
            // ToArray snapshots the input once. A lazy sequence is therefore not re-enumerated by
            // each handler, and later changes to the source do not show here. A null argument
            // throws ArgumentNullException.
            SynchronizationProcessInfoCollection = synchronizationProcessInfoCollection.ToArray();
        }

        /// <summary>
        /// Gets or sets a value indicating whether to cancel the upload license process for the current device.
        /// </summary>
        public bool Cancel { get; set; } = false;
    }
}
