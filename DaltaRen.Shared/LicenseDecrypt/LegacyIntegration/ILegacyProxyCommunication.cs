namespace DaltaRen.Shared.LicenseDecrypt.LegacyIntegration
{
    /// <summary>
    /// The connection to the legacy proxy: the 32-bit process that hosts the licence-decryption core for 64-bit clients.
    /// </summary>
    public interface ILegacyProxyCommunication
    {
        /// <summary>
        /// File name of the proxy executable, which lies beside the client assembly.
        /// </summary>
        string LegacyProxyExecutableName { get; }

        /// <exception cref="LegacyProxyConnectionException">The proxy could not be started.</exception>
        void StartLegacyProxy(string executablePath, string drmRuntimeFolder);

        void StopLegacyProxy();

        /// <summary>
        /// Sends one request line to the proxy and returns its answer line.
        /// </summary>
        /// <exception cref="LegacyProxyConnectionException">The proxy is not running or did not answer.</exception>
        string SendRequest(string request);
    }
}
