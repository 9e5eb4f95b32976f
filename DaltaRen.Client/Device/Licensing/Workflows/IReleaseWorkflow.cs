/*
 * Releases a device's license demand within an assignment manager transaction, returning a
 * device-level unassign result.
 */
using DaltaRen.Client.Contract.Device.Licensing;

namespace DaltaRen.Client.Device.Licensing.Workflows
{
    internal interface IReleaseWorkflow
    {
        IDeviceLicenseUnassignResult Release(
            IDeviceLicenseDemandInfo deviceLicenseDemand,
            AssignmentManagerTransaction currentTransaction);
    }
}
