using System;

namespace DaltaRen.Client.Contract.LicenseManagement.Transfer
{
    /// <summary>
    /// Thrown if licenses cannot be exported or imported.
    /// </summary>
    [Serializable]
    public class TransferLicenseException : DrmException
    {
        public TransferLicenseException(string message) : base(message)
        {
        }

        public TransferLicenseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
