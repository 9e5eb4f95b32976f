using System;

namespace DaltaRen.Client.Contract
{
    /// <summary>
    /// Thrown if encrypted license data cannot be decrypted.
    /// </summary>
    [Serializable]
    public class LicenseDecryptionException : DrmException
    {
        public LicenseDecryptionException(string message) : base(message)
        {
        }

        public LicenseDecryptionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
