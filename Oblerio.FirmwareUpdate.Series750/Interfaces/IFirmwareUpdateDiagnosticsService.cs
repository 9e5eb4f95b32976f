using System.Collections.Generic;
using System.Linq;

namespace Oblerio.FirmwareUpdate.Series750.Interfaces
{
    /// <summary>
    /// ResetDeviceToDefaultState reports success in its return value and the state after reset
    /// through the out parameter. C# requires every implementation to assign that parameter on
    /// every path, including failure. GetLogLines yields complete lines only.
    /// </summary>
    public interface IFirmwareUpdateDiagnosticsService
    {
        /// <summary>
        /// Request all available logs line from the firmware update instance.
        /// </summary>
        /// <returns>A list of complete log lines.</returns>
        List<string> GetLogLines();

        /// <summary>
        /// Retrieve the current version, hardware revision and order number of the device.
        /// </summary>
        /// <returns>Device information struct.</returns>
        FirmwareRelatedDeviceInfo GetFirmwareRelatedDeviceInfos();

        /// <summary>
        /// Retrieves the complete firmware update status of the device combining
        /// the device status and device diagnostics.
        /// </summary>
        /// <returns>Diagnostics information struct.</returns>
        DeviceDiagnosticsInfo GetCurrentDiagnosticsInfo();

        /// <summary>
        /// Performs a device reset and returns controller diagnostics state.
        /// </summary>
        /// <param name="deviceDiagnostics">Controller state after reset.</param>
        /// <returns>True, if operation was successfully, otherwise false.</returns>
        bool ResetDeviceToDefaultState(out DeviceDiagnosticsInfo deviceDiagnostics);
    }
}
