namespace Oblerio.FirmwareUpdate.Series750.Interfaces
{
    /// <summary>
    /// Returned by GetFirmwareRelatedDeviceInfos; the hardware release index is a byte, so it
    /// ranges from 0 to 255.
    /// </summary>
    public class FirmwareRelatedDeviceInfo
    {
        /// <summary>
        /// Order number of the device.
        /// </summary>
        public string OrderNumber { get; set; }

        /// <summary>
        /// Firmware version of the device.
        /// </summary>
        public string FirmwareVersion { get; set; }

        /// <summary>
        /// Hardware release index of the device.
        /// </summary>
        public byte HardwareReleaseIndex { get; set; }
    }
}
