using System;

namespace DaltaRen.Client.Cryptography.Dpapi
{
    /// <summary>
    /// Thrown when the data protection API fails to protect or unprotect data.
    /// </summary>
    internal class DpapiRuntimeException : Exception
    {
        public DpapiRuntimeException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
