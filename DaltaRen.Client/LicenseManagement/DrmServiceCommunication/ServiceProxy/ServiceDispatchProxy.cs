using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;

namespace DaltaRen.Client.LicenseManagement.DrmServiceCommunication.ServiceProxy
{
    /// <summary>
    /// A one-call proxy of a service: it forwards the call to the client, then closes the client, or aborts it
    /// when the call or the closing fails, and throws the exception of the call as it was thrown.
    /// </summary>
    internal class ServiceDispatchProxy<TClient, TService> : RealProxy
        where TClient : ClientBase<TService>, TService
        where TService : class
    {
        private readonly TClient _client;

        private ServiceDispatchProxy(TClient client) : base(typeof(TService))
        {
            _client = client;
        }

        public static TService Create(TClient client)
        {
            return (TService)new ServiceDispatchProxy<TClient, TService>(client).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            try
            {
                var result = call.MethodBase.Invoke(_client, call.Args);
                _client.Close();
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
            catch (Exception exception)
            {
                _client.Abort();
                return new ReturnMessage(exception is TargetInvocationException ? exception.InnerException : exception, call);
            }
        }
    }
}
