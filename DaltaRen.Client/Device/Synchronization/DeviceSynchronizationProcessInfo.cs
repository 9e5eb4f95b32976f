/*
 * Records how synchronizing one device's license adjustment turned out: the device, whether it
 * failed and why, the licensing info read from the physical device, and any license assignment
 * conflicts. Three constructors cover the cases: physical licensing info was read, a communication
 * exception occurred, or a failure reason is given directly. Each constructor takes DeviceId from
 * the adjustment. Failure is derived from FailedReason, which is overwritten whenever a non-null
 * exception or extended reason is assigned, so the latest such assignment decides the reason.
 */
using System;
using System.Collections.Generic;
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.Device.Synchronization;
using DaltaRen.Client.Contract.Integration.Device;
using DaltaRen.Client.Device.Synchronization.ConflictHandling;

namespace DaltaRen.Client.Device.Synchronization
{
    internal class DeviceSynchronizationProcessInfo : IDeviceSynchronizationProcessInfo
    {
        private readonly Guid _deviceId;
        /// <summary>
        /// Created once and never replaced, so LicenseAssignmentConflicts is never null and callers
        /// add conflicts to this list directly.
        /// </summary>
        private readonly List<LicenseAssignmentConflict> _licenseAssignmentConflicts = new List<LicenseAssignmentConflict>();
        /// <summary>
        /// The physical-info constructor does not assign this field, so it keeps the enum's default
        /// value.
        /// </summary>
        private DeviceSynchronizationFailedReason _failedReason;
        private readonly IDeviceLicensesAdjustment _deviceLicensesAdjustment;
        private IDeviceLicensingInfo _physicalDeviceLicensingInfo;
        private DeviceCommunicationException _deviceCommunicationException;
        private object _extendedFailedReason;

        public DeviceSynchronizationProcessInfo(IDeviceLicensesAdjustment deviceLicensesAdjustment, IDeviceLicensingInfo physicalDeviceLicensingInfo)
        {
            // The adjustment is dereferenced at once, so passing null throws
            // NullReferenceException.
            _deviceId = deviceLicensesAdjustment.DeviceId;
            _deviceLicensesAdjustment = deviceLicensesAdjustment;
            PhysicalDeviceLicensingInfo = physicalDeviceLicensingInfo;
        }

        public DeviceSynchronizationProcessInfo(IDeviceLicensesAdjustment deviceLicensesAdjustment, DeviceCommunicationException deviceCommunicationException)
        {
            _deviceId = deviceLicensesAdjustment.DeviceId;
            _deviceLicensesAdjustment = deviceLicensesAdjustment;
            DeviceCommunicationException = deviceCommunicationException;
            // The property setter already sets this reason for a non-null exception. This line
            // also sets it when a null exception is passed.
            FailedReason = DeviceSynchronizationFailedReason.DeviceCommunicationException;
        }

        public DeviceSynchronizationProcessInfo(IDeviceLicensesAdjustment deviceLicensesAdjustment, DeviceSynchronizationFailedReason failedReason)
        {
            _deviceId = deviceLicensesAdjustment.DeviceId;
            _deviceLicensesAdjustment = deviceLicensesAdjustment;
            FailedReason = failedReason;
        }

        public Guid DeviceId => _deviceId;

        public DeviceSynchronizationFailedReason FailedReason
        {
            get { return _failedReason; }
            set { _failedReason = value; }
        }

        public bool IsSynchronizationFailed
        {
            // Any reason other than None counts as failed, including DeviceCommunicationException
            // and ExtendedFailedReason.
            get { return FailedReason != DeviceSynchronizationFailedReason.None; }
        }

        public DeviceCommunicationException DeviceCommunicationException
        {
            get { return _deviceCommunicationException; }
            set
            {
                _deviceCommunicationException = value;
                // Assigning null clears the stored exception but leaves FailedReason unchanged.
                if (value != null) FailedReason = DeviceSynchronizationFailedReason.DeviceCommunicationException;
            }
        }

        public object ExtendedFailedReason
        {
            get { return _extendedFailedReason; }
            set
            {
                _extendedFailedReason = value;
                // For example, setting this after a communication exception changes FailedReason
                // to ExtendedFailedReason, while the exception stays stored.
                if (value != null) FailedReason = DeviceSynchronizationFailedReason.ExtendedFailedReason;
            }
        }

        public IDeviceLicensesAdjustment DeviceLicensesAdjustment => _deviceLicensesAdjustment;

        public IDeviceLicensingInfo PhysicalDeviceLicensingInfo
        {
            get { return _physicalDeviceLicensingInfo; }
            set { _physicalDeviceLicensingInfo = value; }
        }

        public List<LicenseAssignmentConflict> LicenseAssignmentConflicts => _licenseAssignmentConflicts;
    }
}
