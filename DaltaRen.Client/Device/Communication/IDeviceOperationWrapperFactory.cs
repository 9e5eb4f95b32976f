/*
 * Declares asynchronously creating an IDeviceOperationWrapper for the device with the given Guid.
 */
using System;
using System.Threading.Tasks;


namespace DaltaRen.Client.Device.Communication
{
    internal interface IDeviceOperationWrapperFactory
    {
        Task<IDeviceOperationWrapper> CreateDeviceOperationWrapperAsync(Guid deviceId);
    }
}
