using System;
using System.Collections.Generic;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// The licensing information read from a physical device.
    /// </summary>
    public interface IDeviceLicensingInfo
    {
        /// <summary>
        /// Gets the device identifier.
        /// </summary>
        Guid DeviceId { get; }

        /// <summary>
        /// Gets the licenses on the device.
        /// </summary>
        IReadOnlyCollection<ILicense> Licenses { get; }

        /// <summary>
        /// Gets the hardware identifier of the device.
        /// </summary>
        string DeviceHardwareId { get; }

        /// <summary>
        /// Gets the hardware identifier of the memory card.
        /// </summary>
        string MemoryCardHardwareId { get; }

        /// <summary>
        /// Gets a value indicating whether the device is in evaluation mode.
        /// </summary>
        bool IsInEvaluationMode { get; }

        /// <summary>
        /// Gets the remaining evaluation time.
        /// </summary>
        TimeSpan RemainingEvaluationTime { get; }

        /// <summary>
        /// Gets the hardware identifier currently in use.
        /// </summary>
        string CurrentHardwareId { get; }

        /// <summary>
        /// Gets the current storage location.
        /// </summary>
        StorageLocation CurrentStorage { get; }

        /// <summary>
        /// Gets the supported storage locations.
        /// </summary>
        IReadOnlyCollection<StorageLocation> SupportedStorageLocations { get; }

        /// <summary>
        /// Gets the mac-address.
        /// </summary>
        string MacAddress { get; }
    }
}
