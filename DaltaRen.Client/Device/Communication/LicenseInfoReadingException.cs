namespace DaltaRen.Client.Device.Communication
{
    using System;

    using DaltaRen.Client.Contract.Integration.Device;

    /// <summary>
    /// Thrown if the licence information read from a device cannot be decrypted or validated.
    /// </summary>
    [Serializable]
    internal class LicenseInfoReadingException : DeviceCommunicationException
    {
        public LicenseInfoReadingException(Guid deviceId, string message)
            : base(deviceId, message)
        {
        }

        public LicenseInfoReadingException(Guid deviceId, string message, Exception innerException)
            : base(deviceId, message, innerException)
        {
        }
    }
}
