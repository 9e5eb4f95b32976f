using System.Collections.Generic;
using DaltaRen.Client.Contract.Device.Synchronization;

namespace DaltaRen.Client.Contract.Integration.Device
{
    /// <summary>
    /// ResolveConflict is the only writable member, so a resolver records its decision for each
    /// conflict here.
    /// </summary>
    public interface ILicenseAssignmentConflictResolveInfo : ILicenseAssignmentConflict
    {
        bool ResolveConflict { get; set; }
    }

    /// <summary>
    /// The return value decides for the whole batch, separately from the flag set on each entry.
    /// </summary>
    public interface ILicenseAssignmentConflictResolver
    {
        LicenseAssignmentConflictResolveResult Resolve(
            IReadOnlyCollection<ILicenseAssignmentConflictResolveInfo> invalidLicenseAssignments);
    }
}
