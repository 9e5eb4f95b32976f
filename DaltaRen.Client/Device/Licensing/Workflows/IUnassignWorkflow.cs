/*
 * Removes given license assignments, either from one demand or across a device's demands, inside
 * an assignment manager transaction. It exposes an event for unassigning something bound or
 * activated.
 */
using System;
using System.Collections.Generic;
using DaltaRen.Client.Contract.Device.Licensing;

namespace DaltaRen.Client.Device.Licensing.Workflows
{
    internal interface IUnassignWorkflow
    {
        event EventHandler UnassigningBoundOrActivated;

        IDemandLicenseUnassignResult Unassign(
            ILicenseDemand demand,
            IEnumerable<ILicenseAssignment> assignmentToRemove,
            AssignmentManagerTransaction currentTransaction);

        /// <summary>
        /// The device-level overload returns an array of per-demand results rather than a single
        /// result.
        /// </summary>
        IDemandLicenseUnassignResult[] Unassign(
            IDeviceLicenseDemandInfo deviceLicenseDemand,
            IEnumerable<ILicenseAssignment> assignmentToRemove,
            AssignmentManagerTransaction currentTransaction);
    }
}
