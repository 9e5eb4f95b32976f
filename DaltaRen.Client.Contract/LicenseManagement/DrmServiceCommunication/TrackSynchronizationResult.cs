namespace DaltaRen.Client.Contract.LicenseManagement.DrmServiceCommunication
{
    /// <summary>
    /// Represents the result of track synchronization process.
    /// </summary>
    public class TrackSynchronizationResult
    {
        /// <summary>
        /// The success flag and the error code are stored independently. Nothing ties a zero or
        /// nonzero code to IsSuccessful.
        /// </summary>
        public TrackSynchronizationResult(bool isSuccessful, int errorCode)
        {
            IsSuccessful = isSuccessful;
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Gets a value indicating whether the synchronization is successful.
        /// </summary>
        public bool IsSuccessful { get; }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        public int ErrorCode { get; }
    }
}
