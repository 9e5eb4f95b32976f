using System;

namespace DaltaRen.Client.Contract.Integration.Device
{
    /// <summary>
    /// Thrown if the communication with a device fails.
    /// </summary>
    [Serializable]
    public class DeviceCommunicationException : DrmException
    {
        public DeviceCommunicationException(Guid deviceId, string message) : base(message)
        {
            DeviceId = deviceId;
        }

        public DeviceCommunicationException(Guid deviceId, string message, Exception innerException) : base(message, innerException)
        {
            DeviceId = deviceId;
        }

        /// <summary>
        /// Gets the id of the device the communication failed with.
        /// </summary>
        public Guid DeviceId { get; }
    }
}
