using System;
using System.Collections.Generic;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// The device license assignments including the result of the assignment.
    /// </summary>
    public interface IDeviceLicensesAdjustment
    {
        /// <summary>
        /// Gets the device identifier.
        /// </summary>
        /// <value>
        /// The device identifier.
        /// </value>
        Guid DeviceId { get; }

        /// <summary>
        /// Gets the licenses to be assigned.
        /// </summary>
        /// <value>
        /// The license assignments.
        /// </value>
        ICollection<ILicense> LicensesToAssign { get; }

        /// <summary>
        /// Gets the licenses to be removed.
        /// </summary>
        /// <value>
        /// The license assignments.
        /// </value>
        ICollection<ILicense> LicensesToRemove { get; }

        /// <summary>
        /// Gets the desired storage location.
        /// </summary>
        /// <value>
        /// The storage location.
        /// </value>
        StorageLocation Storage { get; }
    }
}
