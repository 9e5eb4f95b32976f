/*
 * Failure reasons at the level of the whole sequence, carried by SequenceErrorInfo. NoError is
 * zero, so a default value means no failure.
 */
namespace Oblerio.FirmwareUpdate.Series750.Interfaces
{
    public enum SequenceError
    {
        NoError = 0,
        QueryStatusFailed = 1,
        CannotClearUpdateStatus = 2,
        CannotStartUpdateBecauseOfControllerStatus = 3,
        CannotActivateUpdateMode = 4,
        UnexpectedStatusWhileActivatingUpdateMode = 5,
        ActivationTimeout = 6,
        CouldNotStartUpdate = 7,
        UpdateFailed = 8,
        CouldNotConfirm = 9,
        UpdateCompleteButWrongStatus = 10,
        UpdateTimeout = 11,
        UnexpectedStatus = 12,
        CannotSetTimeout = 13,
    }
}
