using System.Collections.Generic;
using System.Threading.Tasks;

namespace DaltaRen.Client.Contract.Integration.Device
{
    /// <summary>
    /// Device-side counterpart of the license repository: reads licensing state from one device and
    /// writes or removes licenses on it.
    /// </summary>
    public interface IDeviceCommunication
    {
        IRawDeviceLicensingInfo DeviceLicensingInfo { get; }

        /// <summary>
        /// This returns no data, so any refreshed state can only be seen through
        /// DeviceLicensingInfo.
        /// </summary>
        Task UpdateDeviceInfoFromDeviceAsync();

        Task WriteLicensesToDeviceAsync(IEnumerable<ILicenseData> licenseData);

        Task RemoveLicensesFromDeviceAsync(IEnumerable<ILicenseRemovalData> licenseData);

    }
}
