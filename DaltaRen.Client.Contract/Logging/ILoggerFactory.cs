using System;

namespace DaltaRen.Contract.Logging
{
    /// <summary>
    /// Creates the loggers the DRM client writes to; handed in by the host through IDrmIntegration.LoggerFactory.
    /// </summary>
    public interface ILoggerFactory
    {
        ILogger GetLogger(Type type);

        ILogger GetLogger(string name);
    }
}
