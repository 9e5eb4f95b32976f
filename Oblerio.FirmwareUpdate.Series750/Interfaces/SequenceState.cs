/*
 * Stages that a sequence reports in progress events. NotStarted is first, so it is the default
 * value.
 */
namespace Oblerio.FirmwareUpdate.Series750.Interfaces
{
    public enum SequenceState
    {
        NotStarted,
        Preparing,
        DownloadingFirmware,
        Updating,
        Confirming,
        Confirmed,
        Clearing,
        Reverting,
        UpdateComplete,
        Cancelling,
        Aborted
    }
}
