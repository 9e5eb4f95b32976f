using System;

namespace Oblerio.FirmwareUpdate.Series750
{
    /// <summary>
    /// Thrown by an <see cref="IController"/> when the link to the controller fails.
    /// </summary>
    public class ControllerCommunicationException : Exception
    {
        public ControllerCommunicationException(string message, bool maybeReboot, Exception innerException = null)
            : base(message, innerException)
        {
            MaybeReboot = maybeReboot;
        }

        /// <summary>
        /// Gets whether the controller may be rebooting, so that it can be reached again later.
        /// </summary>
        public bool MaybeReboot { get; private set; }
    }

    /// <summary>
    /// Thrown by an <see cref="IController"/> when the controller refuses the credentials.
    /// </summary>
    public class ControllerCommunicationAuthenticationException : ControllerCommunicationException
    {
        public ControllerCommunicationAuthenticationException(string message, Exception innerException = null)
            : base(message, false, innerException)
        {
        }
    }
}
