using System;

namespace DaltaRen.Client.Contract.Integration.Device
{
    /// <summary>
    /// Thrown if licenses cannot be written to or removed from a device.
    /// </summary>
    [Serializable]
    public class DeviceLicenseOperationException : DeviceCommunicationException
    {
        public DeviceLicenseOperationException(Guid deviceId, string message) : base(deviceId, message)
        {
        }

        public DeviceLicenseOperationException(Guid deviceId, string message, Exception innerException) : base(deviceId, message, innerException)
        {
        }
    }
}
