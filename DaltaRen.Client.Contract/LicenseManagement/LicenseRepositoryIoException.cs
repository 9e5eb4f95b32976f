using System;

namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// Thrown if there is an error reading/writing the license repository file.
    /// </summary>
    [Serializable]
    public class LicenseRepositoryIoException : DrmException
    {
        public LicenseRepositoryIoException(Exception innerException) : base("An error occurred when accessing license repository file.", innerException)
        {
        }
    }
}
