// Stands in for the online DRM licence service: hosts LicenseService (ILicenseService of DaltaRen.Shared) with a
// basic HTTP binding at http://127.0.0.1:<port>/LicenseService, state in a given folder. It always refuses licence
// checks. As a program: DaltaRen.LicenseServer.exe <port> <state folder>; it runs until Enter, the end of its
// standard input, or a kill.
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using DaltaRen.Shared.Infrastructure.ServiceContract;

namespace Stubs.LicenseServer
{
    public sealed class LicenseServiceHost : IDisposable
    {
        private const int MaxMessageSize = 64 * 1024 * 1024;

        private readonly ServiceHost _host;

        public LicenseServiceHost(int port, string folder, TextWriter log = null)
        {
            Folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Folder);
            Endpoint = string.Format(CultureInfo.InvariantCulture, "http://127.0.0.1:{0}/LicenseService", port);
            Service = new LicenseService(Folder, log);

            // Mono's configuration system is not thread-safe while it first loads a section group, and the first
            // messages serialised at the same time in one process (client or service side) load this one together.
            ConfigurationManager.GetSection("system.runtime.serialization/dataContractSerializer");

            _host = new ServiceHost(Service);
            _host.AddServiceEndpoint(typeof(ILicenseService), CreateBinding(), Endpoint);
            _host.Open();
        }

        public string Endpoint { get; }

        public string Folder { get; }

        public LicenseService Service { get; }

        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("usage: DaltaRen.LicenseServer.exe <port> <state folder>");
                return 2;
            }

            using (var host = new LicenseServiceHost(port, args[1], Console.Out))
            {
                Console.WriteLine("licence service at {0}, state in {1}", host.Endpoint, host.Folder);
                Console.WriteLine("press Enter or close standard input to stop");
                Console.ReadLine();
            }

            return 0;
        }

        /// <summary>
        /// A TCP port on 127.0.0.1 that is free at the moment of the call.
        /// </summary>
        public static int GetFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                return ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            finally
            {
                listener.Stop();
            }
        }

        public void Dispose()
        {
            try
            {
                _host.Close();
            }
            catch (Exception)
            {
                _host.Abort();
            }
        }

        private static BasicHttpBinding CreateBinding()
        {
            return new BasicHttpBinding(BasicHttpSecurityMode.None)
            {
                MaxReceivedMessageSize = MaxMessageSize,
                MaxBufferSize = MaxMessageSize,
                ReaderQuotas = { MaxArrayLength = MaxMessageSize, MaxStringContentLength = MaxMessageSize }
            };
        }
    }
}
