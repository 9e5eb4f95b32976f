using System;

namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// Thrown if there is an error reading/writing the offline license status track file.
    /// </summary>
    [Serializable]
    public class LicenseStatusTrackIoException : DrmException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseStatusTrackIoException"/> class.
        /// </summary>
        /// <param name="innerException">The IO exception.</param>
        public LicenseStatusTrackIoException(Exception innerException) : base("An error occurred when accessing license track file.", innerException)
        {
        }
    }
}
