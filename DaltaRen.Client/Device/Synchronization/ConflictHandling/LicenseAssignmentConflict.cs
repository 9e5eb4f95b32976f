/*
 * Holds one conflict found for one device and exposes it through two interfaces; only
 * ResolveConflict can change after construction, and it starts false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaltaRen.Client.Contract.Device.Synchronization;
using DaltaRen.Client.Contract.Integration.Device;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Device.Synchronization.ConflictHandling
{
    internal class LicenseAssignmentConflict : ILicenseAssignmentConflictResolveInfo, ILicenseAssignmentConflict
    {
        private readonly Guid _deviceId;
        private readonly LicenseAssignmentConflictType _conflictType;
        private bool _resolveConflict;
        private readonly IReadOnlyCollection<string> _conflictLicenseKeys;
        private readonly IReadOnlyCollection<ILicense> _deviceSideConflictLicenses;
        private readonly IReadOnlyCollection<ILicense> _licenseToAssignConflictLicenses;

        public LicenseAssignmentConflict(Guid deviceId, LicenseAssignmentConflictType conflictType, IReadOnlyCollection<ILicense> deviceSideConflictLicenses, IReadOnlyCollection<ILicense> licenseToAssignConflictLicenses)
        {
            _deviceId = deviceId;
            _conflictType = conflictType;
            _deviceSideConflictLicenses = deviceSideConflictLicenses;
            _licenseToAssignConflictLicenses = licenseToAssignConflictLicenses;
            // Keys are built once here, device-side licenses first, then licenses to assign, with
            // duplicates kept. Because of ToList, later changes to the passed collections do not
            // reach this list. A null collection makes Concat throw.
            _conflictLicenseKeys = DeviceSideConflictLicenses.Concat(LicenseToAssignConflictLicenses).Select(license => license.LicenseKey).ToList().AsReadOnly();
        }

        public Guid DeviceId => _deviceId;
        public LicenseAssignmentConflictType ConflictType => _conflictType;
        /// <summary>
        /// The only mutable member. Nothing in this class reads it, so its meaning rests with the
        /// code that sets and reads it through the interfaces.
        /// </summary>
        public bool ResolveConflict { get => _resolveConflict; set => _resolveConflict = value; }
        public IReadOnlyCollection<string> ConflictLicenseKeys => _conflictLicenseKeys;
        public IReadOnlyCollection<ILicense> DeviceSideConflictLicenses => _deviceSideConflictLicenses;
        public IReadOnlyCollection<ILicense> LicenseToAssignConflictLicenses => _licenseToAssignConflictLicenses;
    }
}
