/*
 * Checks whether the storage location chosen for a device's licenses is one the device reports
 * supporting, and logs the reason when it is not.
 */
using System.ComponentModel.Composition;
using System.Linq;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Contract.Logging;

namespace DaltaRen.Client.Device.Synchronization
{
    /// <summary>
    /// Exported as a single shared instance, which holds only the logger.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IDeviceStorageExistenceChecker))]
    internal class DeviceStorageExistenceChecker : IDeviceStorageExistenceChecker
    {
        private readonly ILogger logger;

        [ImportingConstructor]
        public DeviceStorageExistenceChecker(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.GetLogger(typeof(DeviceStorageExistenceChecker));
        }

        public bool IsSelectedStorageAvailable(StorageLocation selected, IDeviceLicensingInfo device)
        {
            switch (selected)
            {
                // Unknown means no specific choice, so any supported location suffices; a device
                // with an empty SupportedStorageLocations is rejected.
                case StorageLocation.Unknown:
                    {
                        var hasSupportedStorage = device.SupportedStorageLocations.Any();
                        if (!hasSupportedStorage)
                        {
                            logger.WarnFormat("The device with id [{0}] has no supported storage.", device.DeviceId);
                        }

                        return hasSupportedStorage;
                    }
                // A concrete location is accepted only when the device lists it; for example,
                // MemoryCard on a device that supports only Device returns false.
                case StorageLocation.Device:
                case StorageLocation.MemoryCard:
                    {
                        var storageExists = device.SupportedStorageLocations.Contains(selected);
                        if (storageExists)
                        {
                            return true;
                        }

                        logger.InfoFormat("The required storage [{0}] does not exists for device with id [{1}].", selected, device.DeviceId);
                        return false;
                    }
                // Any other value is rejected without looking at the device.
                default:
                    logger.WarnFormat("The licenses on the unknown storage [{0}] are not abale to update.", selected);
                    return false;
            }
        }
    }
}
