using System;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.Device.Synchronization;
using DaltaRen.Client.Device.Communication;

namespace DaltaRen.Client.Device.Synchronization
{
    /// <summary>
    /// Both directions yield a PhysicalDeviceLicensingInfo; downloading applies the adjustment to
    /// the original contract and retries per the given settings.
    /// </summary>
    internal interface IUploadDownloadManager
    {
        /// <summary>
        /// Upload license files from the connected device and create license contract for further processing
        /// </summary>
        Task<PhysicalDeviceLicensingInfo> UploadFromDeviceAsync(Guid deviceId);

        /// <summary>
        /// Download license files to the connected device and create license contract for further processing
        /// </summary>
        Task<PhysicalDeviceLicensingInfo> DownloadToDeviceAsync(
            IDeviceLicensingInfo originalContract,
            IDeviceLicensesAdjustment adjustment,
            RetrySettings retrySettings);
    }
}
