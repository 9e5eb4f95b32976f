using System;

namespace DaltaRen.Client.Contract
{
    /// <summary>
    /// Thrown if the lock of a DRM file cannot be acquired.
    /// </summary>
    [Serializable]
    public class LockFileException : DrmException
    {
        public LockFileException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
