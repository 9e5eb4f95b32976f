namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// Represent the result of the license demand un-licensing process -
    /// unassign (single), release-bound/activated license or release
    /// for a certain article number license demand.
    /// </summary>
    public interface IDemandLicenseUnassignResult
    {

        /// <summary>
        /// Gets or sets the demand.
        /// </summary>
        ILicenseDemand Demand { get; }

        /// <summary>
        /// Gets the removed assignments, these licenses will be physically removed from the device.
        /// </summary>
        /// <value>
        /// The removed assignments.
        /// </value>
        ILicenseAssignment[] RemovedAssignments { get; }

        /// <summary>
        /// Gets the pre removing assignments,
        /// this is for unbinding the 'Bound' or 'Activated' licenses maybe a little complex, please refer to the BCI/SCIL's unbinding process.
        /// </summary>
        /// <value>
        /// The pre removing assignments.
        /// </value>
        ILicenseAssignment[] PrepareForUnbindingAssignments { get; }
    }
}
