/*
 * Device update error codes grouped by hundreds, where each x00 value names a category and the
 * values after it refine it. FwUpdate.QueryStatus maps an unlisted code to its hundred, e.g. 604
 * to FirmwareUpdateFailed, and maps codes that still don't match to Unknown (-1).
 */
namespace Oblerio.FirmwareUpdate.Series750.Interfaces
{
    public enum UpdateError
    {
        NoError = 0,
        Internal = 100,
        InternalCancel = 101,
        InternalCancelInitializationFailure = 102,
        InternalCancelCheckSystemFailure = 103,
        SignatureMismatch = 200,
        InsufficientResources = 300,
        InsufficientResourcesCannotStopRuntime = 301,
        SettingsBackupFailed = 400,
        SettingsBackupFailedBackupParametersFailed = 401,
        SettingsBackupFailedBackupAccountFailed = 402,
        SettingsBackupFailedBackupParametersFailedFile = 403,
        SettingsRestoreFailed = 500,
        FirmwareUpdateFailed = 600,
        FirmwareUpdateFailedCertificateTooNew = 601,
        FirmwareUpdateFailedCertificateTooOld = 602,
        FirmwareUpdateFailedPartitionFailure = 603,
        BootloaderUpdateFailed = 700,
        RestartFailed = 800,
        SelfTestFailed = 900,
        DeviceUnreachable = 1000,
        Unknown = -1,
    };
}
