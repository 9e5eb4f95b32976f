/*
 * Device-side update states. FwUpdate.ParseStatus produces every member except Unknown and
 * Confirmable.
 */
namespace Oblerio.FirmwareUpdate.Series750.Interfaces
{
    public enum FirmwareUpdateDeviceState
    {
        Unknown = 0,
        Inactive = 1,
        Init = 2,
        Prepared = 3,
        UpdateStarted = 4,
        Reverting = 5,
        Error = 6,
        Unconfirmed = 7,
        Confirmed = 8,
        Finished = 9,
        NotAvailable = 10,
        Confirmable = 11
    }
}
