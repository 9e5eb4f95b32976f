using System;
using System.Runtime.Serialization;

namespace DaltaRen.Client.Contract
{
    /// <summary>
    /// Base class of the exceptions the DRM client hands to its host.
    /// </summary>
    [Serializable]
    public class DrmException : Exception
    {
        public DrmException()
        {
        }

        public DrmException(string message) : base(message)
        {
        }

        public DrmException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected DrmException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
