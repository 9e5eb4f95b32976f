namespace DaltaRen.Client.Contract.Device.Licensing
{
    /// <summary>
    /// Checks whether a device has reached its maximum license assignment count.
    /// </summary>
    public interface IMaximumAssignmentChecker
    {
        /// <summary>
        /// Determines whether the device has reached the maximum license assignment count.
        /// </summary>
        /// <param name="deviceLicenseDemandInfo">The device license demand information.</param>
        /// <returns><c>true</c> if the maximum is reached; otherwise, <c>false</c>.</returns>
        bool HasReachedMaximum(IDeviceLicenseDemandInfo deviceLicenseDemandInfo);
    }
}
