/*
 * Wraps a device license adjustment so that its collections are never null, letting conflict
 * handlers add to and remove from them directly.
 */
using System;
using System.Collections.Generic;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Device.Synchronization
{
    internal class DeviceLicensesAdjustmentWrapper : IDeviceLicensesAdjustment
    {
        private readonly Guid deviceId;

        private readonly ICollection<ILicense> licensesToAssign;
        private readonly ICollection<ILicense> licensesToRemove;
        private readonly StorageLocation storage;

        public DeviceLicensesAdjustmentWrapper(IDeviceLicensesAdjustment original)
        {
            deviceId = original.DeviceId;
            // Non-null collections are kept by reference, so changes made through the wrapper
            // reach the original's collections; a null one is replaced by a new list held only by
            // the wrapper.
            this.licensesToAssign = original.LicensesToAssign ?? new List<ILicense>();
            this.licensesToRemove = original.LicensesToRemove ?? new List<ILicense>();
            storage = original.Storage;
        }

        public Guid DeviceId => deviceId;

        public ICollection<ILicense> LicensesToAssign => licensesToAssign;

        public ICollection<ILicense> LicensesToRemove => licensesToRemove;

        public StorageLocation Storage => storage;
    }
}
