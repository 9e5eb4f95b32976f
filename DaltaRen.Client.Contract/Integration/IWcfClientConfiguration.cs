/*
 * Endpoint address and open and send timeouts for a WCF client.
 */
using System;

namespace DaltaRen.Client.Contract.Integration
{
    public interface IWcfClientConfiguration
    {
        string Endpoint { get; }
        TimeSpan OpenTimeout { get; }
        TimeSpan SendTimeout { get; }
    }
}
