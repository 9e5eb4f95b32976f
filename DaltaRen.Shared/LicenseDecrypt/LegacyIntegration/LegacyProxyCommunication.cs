using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;

namespace DaltaRen.Shared.LicenseDecrypt.LegacyIntegration
{
    /// <summary>
    /// Starts the legacy proxy process and talks to it over its standard input and output, one line per request and answer.
    /// </summary>
    [Export(typeof(ILegacyProxyCommunication))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class LegacyProxyCommunication : ILegacyProxyCommunication
    {
        private readonly object syncRoot = new object();
        private Process proxyProcess;

        public string LegacyProxyExecutableName => "DaltaRen.LegacyProxy.exe";

        /// <summary>
        /// Starts the proxy with the DRM runtime folder (where the core lies) as its argument.
        /// </summary>
        public void StartLegacyProxy(string executablePath, string drmRuntimeFolder)
        {
            var startInfo = new ProcessStartInfo(executablePath, "\"" + drmRuntimeFolder + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };

            try
            {
                proxyProcess = Process.Start(startInfo);
            }
            catch (Win32Exception e)
            {
                throw new LegacyProxyConnectionException("The legacy proxy '" + executablePath + "' could not be started.", e);
            }
        }

        /// <summary>
        /// Closes the proxy's input, on which it ends, and waits for it.
        /// </summary>
        public void StopLegacyProxy()
        {
            lock (syncRoot)
            {
                if (proxyProcess == null)
                {
                    return;
                }

                proxyProcess.StandardInput.Close();
                proxyProcess.WaitForExit();
                proxyProcess.Dispose();
                proxyProcess = null;
            }
        }

        public string SendRequest(string request)
        {
            lock (syncRoot)
            {
                if (proxyProcess == null)
                {
                    throw new LegacyProxyConnectionException("The legacy proxy is not started.");
                }

                proxyProcess.StandardInput.WriteLine(request);
                proxyProcess.StandardInput.Flush();
                return proxyProcess.StandardOutput.ReadLine() ?? throw new LegacyProxyConnectionException("The legacy proxy did not answer.");
            }
        }
    }
}
