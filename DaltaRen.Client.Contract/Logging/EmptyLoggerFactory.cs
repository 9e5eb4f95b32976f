using System;

namespace DaltaRen.Contract.Logging
{
    /// <summary>
    /// Hands out loggers that write nothing.
    /// </summary>
    public class EmptyLoggerFactory : ILoggerFactory
    {
        private static readonly ILogger Logger = new EmptyLogger();

        public ILogger GetLogger(Type type) => Logger;

        public ILogger GetLogger(string name) => Logger;
    }
}
