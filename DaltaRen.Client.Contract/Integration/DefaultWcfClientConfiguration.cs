/*
 * WCF client settings that take only an endpoint; the open and send timeouts both return one fixed
 * value.
 */
using System;

namespace DaltaRen.Client.Contract.Integration
{
    public class DefaultWcfClientConfiguration : IWcfClientConfiguration
    {
        public string Endpoint { get; }
        public TimeSpan OpenTimeout => DefaultTimeout;
        public TimeSpan SendTimeout => DefaultTimeout;

        public DefaultWcfClientConfiguration(string endpoint)
        {
            Endpoint = endpoint;
        }

        /// <summary>
        /// Thirty seconds, shared by every instance and not settable.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    }
}
