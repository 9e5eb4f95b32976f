/*
 * Holds the result of an online synchronization pass: the per-device process records and a flag
 * telling whether data was transferred. Both values are fixed by the constructor, because the
 * setters are private.
 */
using System.Collections.Generic;

namespace DaltaRen.Client.Device.Synchronization
{
    internal class DeviceSynchronizationOnlineOperationResult
    {
        private bool _isDataTransferred;
        /// <summary>
        /// The caller's list is stored as the same reference, so later changes the caller makes to
        /// it show through Results.
        /// </summary>
        private IList<DeviceSynchronizationProcessInfo> _results;

        public DeviceSynchronizationOnlineOperationResult(IList<DeviceSynchronizationProcessInfo> results, bool isDataTransferred)
        {
            IsDataTransferred = isDataTransferred;
            Results = results;
        }

        public bool IsDataTransferred
        {
            get => _isDataTransferred;
            private set => _isDataTransferred = value;
        }

        public IList<DeviceSynchronizationProcessInfo> Results
        {
            get => _results;
            private set => _results = value;
        }
    }
}
