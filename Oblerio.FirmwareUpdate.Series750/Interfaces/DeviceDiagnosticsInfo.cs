/*
 * Pairs a diagnostics verdict with the device's firmware update state.
 */
namespace Oblerio.FirmwareUpdate.Series750.Interfaces
{
    public class DeviceDiagnosticsInfo
    {
        public FirmwareUpdateDiagnosticsState DiagnosticsState { get; set; }
        public FirmwareUpdateDeviceState DeviceState { get; set; }
    }
}
