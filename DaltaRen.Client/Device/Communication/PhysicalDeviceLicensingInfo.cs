/*
 * Holds a device's licensing state in a mutable object whose only fixed value is the device id.
 * Every other value is filled in through setters after construction. CurrentHardwareId is not
 * stored; it picks the device or memory card hardware id according to CurrentStorage each time it
 * is read.
 */
namespace DaltaRen.Client.Device.Communication
{
    using System;
    using System.Collections.Generic;

    using DaltaRen.Client.Contract.Device.Licensing;                    
    using DaltaRen.Client.Contract.LicenseManagement;

    internal class PhysicalDeviceLicensingInfo : IDeviceLicensingInfo
    {
        private readonly Guid _deviceId;
        private IReadOnlyCollection<ILicense> _licenses;
        private String _deviceHardwareId;
        private String _memoryCardHardwareId;
        private StorageLocation _currentStorage;
        private IReadOnlyCollection<StorageLocation> _supportedStorageLocations;
        private String _macAddress;
        private Boolean _isInEvaluationMode;
        private TimeSpan _remainingEvaluationTime;

        /// <summary>
        /// Only the id is set here; the other fields keep their defaults until assigned: null for
        /// references, false, TimeSpan.Zero and the zero value of StorageLocation.
        /// </summary>
        public PhysicalDeviceLicensingInfo(Guid deviceId)
        {
            _deviceId                    = deviceId          ;                    
        }

        public Guid DeviceId                                         { get => _deviceId; }

        public IReadOnlyCollection<ILicense> Licenses                { get => _licenses; set => _licenses = value; }
        /// <summary>
        /// Evaluated on every read, so it follows later setter calls. For example, with
        /// CurrentStorage set to Device it returns DeviceHardwareId; any other value, including one
        /// outside the defined names, returns MemoryCardHardwareId.
        /// </summary>
        public String CurrentHardwareId
        {
            get
            {
                switch (CurrentStorage)
                {
                    case StorageLocation.Device:
                    {
                        return DeviceHardwareId;
                    }
                    default:
                    {
                        return MemoryCardHardwareId;
                    }
                }
            }
        }

        public System.String DeviceHardwareId                        { get => _deviceHardwareId; set => _deviceHardwareId = value; }
        public System.String MemoryCardHardwareId                    { get => _memoryCardHardwareId; set => _memoryCardHardwareId = value; }
        /// <summary>
        /// Changing this switches what CurrentHardwareId returns without altering either stored
        /// hardware id.
        /// </summary>
        public StorageLocation CurrentStorage                        { get => _currentStorage; set => _currentStorage = value; }
        public IReadOnlyCollection<StorageLocation> SupportedStorageLocations { get => _supportedStorageLocations; set => _supportedStorageLocations = value; }
        public String MacAddress                                     { get => _macAddress; set => _macAddress = value; }

        /// <summary>
        /// No link between this flag and RemainingEvaluationTime is enforced; each is set
        /// independently.
        /// </summary>
        public Boolean IsInEvaluationMode                            { get => _isInEvaluationMode; set => _isInEvaluationMode = value; }
        public TimeSpan RemainingEvaluationTime                      { get => _remainingEvaluationTime; set => _remainingEvaluationTime = value; }
    }
}
