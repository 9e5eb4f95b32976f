using System;

namespace DaltaRen.Client.Contract
{
    /// <summary>
    /// Thrown if the DRM client cannot be initialized.
    /// </summary>
    [Serializable]
    public class InitializationException : DrmException
    {
        public InitializationException(string message) : base(message)
        {
        }

        public InitializationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
