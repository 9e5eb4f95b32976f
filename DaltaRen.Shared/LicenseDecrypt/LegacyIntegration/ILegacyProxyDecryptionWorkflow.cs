using DaltaRen.Shared.LicenseDecrypt.Core;

namespace DaltaRen.Shared.LicenseDecrypt.LegacyIntegration
{
    public interface ILegacyProxyDecryptionWorkflow : ICoreDecryptionWorkflow
    {
    }
}
