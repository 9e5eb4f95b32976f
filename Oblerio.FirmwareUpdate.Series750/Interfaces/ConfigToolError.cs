/*
 * Exit codes of the device config tools, which FwUpdate casts directly from the shell status, plus
 * negative values produced locally for parse failures and for a reply without a readable exit
 * status.
 */
namespace Oblerio.FirmwareUpdate.Series750.Interfaces
{
    public enum ConfigToolError
    {
        NoError = 0,
        NotImplemented = 84,
        NotEnoughMemoryForPersistentData = 85,
        UnexpectedSystemConfiguration = 86,
        LogFileNotFound = 87,
        InvalidClean = 88,
        InvalidCancel = 89,
        RepeatedActivation = 90,
        InsufficientResources = 91,
        UpdateFileNotFound = 92,
        FirmwareUpdateFailed = 93,
        FirmwareUpdateInProgress = 94,
        FirmwareUpdateDisabled = 95,
        FirmwareUpdateNotSupported = 127,

        // user defined error codes to specify sources of exceptions
        CannotParseStatus = -1,
        CannotParseLog = -2,
        Timeout = -1000,
    }
}
