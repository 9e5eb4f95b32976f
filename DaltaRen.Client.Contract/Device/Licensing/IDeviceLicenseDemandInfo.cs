using System;
using System.Collections.Generic;

namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// The license demand information of a device.
    /// </summary>
    public interface IDeviceLicenseDemandInfo
    {
        /// <summary>
        /// Gets the device identifier.
        /// </summary>
        /// <value>
        /// The device identifier.
        /// </value>
        Guid DeviceId { get; }

        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        /// <value>
        /// The name of the device.
        /// </value>
        string DeviceName { get; }

        /// <summary>
        /// Gets the type of the device.
        /// </summary>
        /// <value>
        /// The type of the device.
        /// </value>
        string DeviceType { get; }

        /// <summary>
        /// Gets the hardware identifier.
        /// It is the CPU-ID, Flash-ID or physical memory card ID(Micro-SD), depends on the device type.
        /// </summary>
        /// <value>
        /// The hardware identifier.
        /// </value>
        string HardwareId { get; }

        /// <summary>
        /// Gets the mac-address.
        /// </summary>
        /// <value>
        /// The mac-address.
        /// </value>
        string MacAddress { get; }

        /// <summary>
        /// Gets the license demands.
        /// </summary>
        /// <value>
        /// The license demands.
        /// </value>
        List<ILicenseDemand> LicenseDemands { get; }

    }
}
