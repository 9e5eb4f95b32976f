using System;

namespace DaltaRen.Client.Contract.Device.Synchronization
{
    /// <summary>
    /// This error will be thrown if you attempt to start device licensing while there are pending license changes or pending license status track file.
    /// </summary>
    [Serializable]
    public class PendingLicenseChangesException : DrmException
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="PendingLicenseChangesException"/> class.
        /// </summary>
        public PendingLicenseChangesException() : base("Device synchronization cannot be started when there are any pending license changes or pending license status change tracks.")
        {
        }
    }
}
