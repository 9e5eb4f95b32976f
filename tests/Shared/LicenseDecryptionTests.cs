using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using DaltaRen.Shared.LicenseDecrypt;
using DaltaRen.Shared.LicenseDecrypt.Core;
using DaltaRen.Shared.LicenseDecrypt.LegacyIntegration;
using Xunit;

namespace Security.Tests.Shared
{
    public class LicenseDecryptionTests
    {
        private const string LicenseKey = "ABCDE-12345-FGHIJ-67890-KLMNO-12345-PQRST-67890";

        private static readonly string AssemblyFolder = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void A_key_sent_through_the_legacy_proxy_comes_back_invalid()
        {
            // Composed as the bootstrapper of a 64-bit process does it.
            var container = new CompositionContainer(new AssemblyCatalog(typeof(ILicenseDecryption).Assembly));
            container.ComposeExportedValue<ICoreDecryptionWorkflow>(container.GetExportedValue<ILegacyProxyDecryptionWorkflow>());
            var proxy = container.GetExportedValue<ILegacyProxyCommunication>();
            proxy.StartLegacyProxy(Path.Combine(AssemblyFolder, proxy.LegacyProxyExecutableName), AssemblyFolder);
            try
            {
                var decryption = container.GetExportedValue<ILicenseDecryption>();

                var results = new[]
                {
                    decryption.ValidateLicense(LicenseKey, "Max Mustermann", new byte[] { 1, 2, 3 }),
                    decryption.ValidateLicense(LicenseKey, "Max Mustermann", Path.Combine(AssemblyFolder, "public.key"))
                };

                foreach (var result in results)
                {
                    Assert.False(result.IsValid);
                    Assert.Equal(ValidationFailedReason.Invalid, result.Reason);
                    Assert.Equal(LicenseKey, result.LicenseKey);
                    Assert.Null(result.LicenseData);
                }
            }
            finally
            {
                proxy.StopLegacyProxy();
            }
        }

        [Fact]
        public void A_missing_proxy_executable_is_a_connection_failure()
        {
            var proxy = new LegacyProxyCommunication();

            Assert.Throws<LegacyProxyConnectionException>(() => proxy.StartLegacyProxy(Path.Combine(AssemblyFolder, "Missing.exe"), AssemblyFolder));
        }
    }
}
