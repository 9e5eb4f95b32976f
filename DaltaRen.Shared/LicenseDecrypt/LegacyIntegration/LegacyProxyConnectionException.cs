using System;

namespace DaltaRen.Shared.LicenseDecrypt.LegacyIntegration
{
    public class LegacyProxyConnectionException : Exception
    {
        public LegacyProxyConnectionException(string message)
            : base(message)
        {
        }

        public LegacyProxyConnectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
