/*
 * Signals that a device does not support a requested storage location. Each of the three
 * constructors passes the device id and a message to DeviceCommunicationException and keeps the
 * rejected location, so handlers can read it directly.
 */
namespace DaltaRen.Client.Device.Communication
{
    using System;

    using DaltaRen.Client.Contract.Integration.Device;
    using DaltaRen.Client.Contract.LicenseManagement;

    [Serializable]
    internal class StorageNotSupportedException : DeviceCommunicationException
    {
        private readonly StorageLocation _storageLocation;

        /// <summary>
        /// Builds the default message from the enum name and the id; for example,
        /// StorageLocation.Device yields "The storage Device is not supported on Device " followed
        /// by the device Guid.
        /// </summary>
        public StorageNotSupportedException(Guid deviceId, StorageLocation storageLocation)
            : base(deviceId, $"The storage {storageLocation} is not supported on Device {deviceId}.")
        {
            _storageLocation         = storageLocation                               ;
        }

        /// <summary>
        /// A caller-supplied message replaces the default text entirely.
        /// </summary>
        public StorageNotSupportedException(Guid deviceId, StorageLocation storageLocation, string message)
            : base(deviceId, message)
        {
            _storageLocation         = storageLocation                               ;
        }

        /// <summary>
        /// Keeps the underlying failure as InnerException.
        /// </summary>
        public StorageNotSupportedException(Guid deviceId, StorageLocation storageLocation, string message, Exception innerException)
            : base(deviceId, message, innerException)
        {
            _storageLocation         = storageLocation                               ;
        }

        /// <summary>
        /// Lets catch handlers read the rejected location without parsing the message.
        /// </summary>
        public StorageLocation StorageLocation                       { get => _storageLocation; }
    }
}
