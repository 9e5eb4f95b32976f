using System;
using System.Threading.Tasks;

namespace DaltaRen.Client.Contract.Integration.Device
{
    /// <summary>
    /// Produces an IDeviceCommunication for one device, keyed by the same Guid type as
    /// IRawDeviceLicensingInfo.DeviceId.
    /// </summary>
    public interface IDeviceCommunicationFactory
    {
        Task<IDeviceCommunication> CreateDeviceOperatorAsync(Guid deviceId);
    }
}
