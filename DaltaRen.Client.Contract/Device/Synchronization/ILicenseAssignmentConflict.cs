using System;
using System.Collections.Generic;
using DaltaRen.Client.Contract.Integration.Device;

namespace DaltaRen.Client.Contract.Device.Synchronization
{
    /// <summary>
    /// ILicenseAssignmentConflict represents a single license conflict
    /// </summary>
    public interface ILicenseAssignmentConflict
    {
        /// <summary>
        /// Gets the device identifier.
        /// </summary>
        /// <value>
        /// The device identifier.
        /// </value>
        Guid DeviceId { get; }

        /// <summary>
        /// Gets the type of the conflict.
        /// </summary>
        /// <value>
        /// The type of the conflict.
        /// </value>
        LicenseAssignmentConflictType ConflictType { get; }

        /// <summary>
        /// Gets the conflict license keys.
        /// </summary>
        /// <value>
        /// The conflict license keys.
        /// </value>
        IReadOnlyCollection<string> ConflictLicenseKeys { get; }
    }
}
