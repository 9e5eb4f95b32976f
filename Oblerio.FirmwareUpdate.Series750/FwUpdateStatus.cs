/*
 * Holds one status query result. Error tells whether the query itself worked, and the other
 * properties are filled only when it is NoError.
 */
using Oblerio.FirmwareUpdate.Series750.Interfaces;

namespace Oblerio.FirmwareUpdate.Series750
{
    public class FwUpdateStatus
    {
        public ConfigToolError Error { get; set; }
        public FirmwareUpdateDeviceState Status { get; set; }
        public string StatusText { get; set; }

        public int Progress { get; set; }
        public UpdateError UpdateError { get; set; }

        public int UpdateErrorCode { get; set; }
    }
}
