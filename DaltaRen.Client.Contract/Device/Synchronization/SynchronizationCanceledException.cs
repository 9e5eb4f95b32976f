using System;

namespace DaltaRen.Client.Contract.Device.Synchronization
{
    /// <summary>
    /// Thrown when synchronization has been canceled.
    /// </summary>
    [Serializable]
    public class SynchronizationCanceledException : DrmException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SynchronizationCanceledException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public SynchronizationCanceledException(string message) : base(message)
        {
        }
    }
}
