namespace DaltaRen.Client.Device.Synchronization
{
    /// <summary>
    /// True means synchronizing would push the license count past its maximum.
    /// </summary>
    internal interface IMaximumLicenseAssignmentChecker
    {
        /// <summary>
        /// Check if the number of license will be exceeded after synchronization
        /// </summary>
        bool CheckIfExceedMaximumCount(DeviceSynchronizationProcessInfo synchronizationProcessInfo);
    }
}
