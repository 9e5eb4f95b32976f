/*
 * Describes one sequence failure. Depending on the constructor, it holds either a config tool
 * error or an update error with its raw code, and whatever is not given stays at zero, which is
 * NoError for both enums. DeviceState and AdditionalInfo can be set after construction. ToString
 * always names the sequence error and adds only the details that differ from their defaults.
 */
using System.Collections.Generic;
using System.Linq;

namespace Oblerio.FirmwareUpdate.Series750.Interfaces
{
    public class SequenceErrorInfo
    {
        public SequenceErrorInfo(SequenceError sequenceError)
        {
            this.SequenceError = sequenceError;
            this.AdditionalInfo = string.Empty;
        }

        public SequenceErrorInfo(SequenceError sequenceError, Series750.Interfaces.ConfigToolError configToolError)
        {
            this.SequenceError = sequenceError;
            this.ConfigToolError = configToolError;
            this.AdditionalInfo = string.Empty;
        }

        public SequenceErrorInfo(SequenceError sequenceError, UpdateError updateError, int updateErrorCode)
        {
            this.SequenceError = sequenceError;
            this.UpdateError = updateError;
            this.UpdateErrorCode = updateErrorCode;
            this.AdditionalInfo = string.Empty;
        }

        public SequenceError SequenceError { get; private set; }
        public UpdateError UpdateError { get; private set; }

        public int UpdateErrorCode { get; private set; }

        public ConfigToolError ConfigToolError { get; private set; }

        public string AdditionalInfo { get; set; }

        public FirmwareUpdateDeviceState DeviceState { get; set; }

        /// <summary>
        /// For example, CannotActivateUpdateMode with ConfigToolError Timeout and DeviceState Error
        /// gives "CannotActivateUpdateMode, Timeout, Error". UpdateErrorCode is never printed, and
        /// UpdateError.Unknown (-1) is printed because it is not NoError.
        /// </summary>
        public override string ToString()
        {
            var lines = new List<string>();
            lines.Add(this.SequenceError.ToString());

            if (this.UpdateError != UpdateError.NoError)
            {
                lines.Add(this.UpdateError.ToString());
            }

            if (this.ConfigToolError != ConfigToolError.NoError)
            {
                lines.Add(this.ConfigToolError.ToString());
            }

            if (!string.IsNullOrEmpty(this.AdditionalInfo))
            {
                lines.Add(this.AdditionalInfo);
            }

            if (this.DeviceState != FirmwareUpdateDeviceState.Unknown)
            {
                lines.Add(this.DeviceState.ToString());
            }

            return string.Join(", ", lines);
        }
    }
}
