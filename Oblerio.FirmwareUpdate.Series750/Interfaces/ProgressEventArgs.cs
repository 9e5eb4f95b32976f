/*
 * Progress event payload. The constructor used fixes InfoType, and only the matching StateInfo or
 * ErrorInfo is set while the other stays null, so listeners should check InfoType before reading
 * either.
 */
using System;

namespace Oblerio.FirmwareUpdate.Series750.Interfaces
{
    public enum ProgressType
    {
        Info,
        Error
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(SequenceStateInfo stateInfo)
        {
            this.StateInfo = stateInfo;
            this.InfoType = ProgressType.Info;
        }

        public ProgressEventArgs(SequenceErrorInfo errorInfo)
        {
            this.ErrorInfo = errorInfo;
            this.InfoType = ProgressType.Error;
        }

        public ProgressType InfoType { get; private set; }
        public SequenceStateInfo StateInfo { get; private set; }
        public SequenceErrorInfo ErrorInfo { get; private set; }
    }
}
