using System.Collections.Generic;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.LicenseManagement;


namespace DaltaRen.Client.Device.Communication
{
    /// <summary>
    /// Wraps all communcation with the device.
    /// 
    /// Methods should return explict failures instead of throwing exceptions indicating them.
    /// 
    /// If information retrieval via this wrapper stops abruptly and cannot be restored one should call <see cref="UpdateDeviceInfoFromDeviceAsync"/>
    /// before using this class again. If you want reliable results you should have a deterministic way to detect the occurrence.
    /// </summary>
    internal interface IDeviceOperationWrapper
    {
        /// <summary>
        /// Retrieves the physical device information that regards licensing.
        /// </summary>
        PhysicalDeviceLicensingInfo DeviceLicensingInfo { get; }
        
        /// <summary>
        /// Licenses read from the device, grouped by the location they are stored in. Per the
        /// contract above, this needs UpdateDeviceInfoFromDeviceAsync to have run first.
        /// </summary>
        IDictionary<StorageLocation, List<ILicense>> DeviceSideLicenses { get; }
        
        /// <summary>
        /// Reads all licenses from the device and stores its information. This method must be called at least once before any other method 
        /// can be used.
        /// </summary>
        Task UpdateDeviceInfoFromDeviceAsync();


        Task RemoveLicensesFromDeviceAsync(IEnumerable<ILicense> licenses);
        
        /// <summary>
        /// All given licenses go to the single storage location passed.
        /// </summary>
        Task WriteLicensesToDeviceAsync(IEnumerable<ILicense> licenses, StorageLocation storageLocation);
    }
}
