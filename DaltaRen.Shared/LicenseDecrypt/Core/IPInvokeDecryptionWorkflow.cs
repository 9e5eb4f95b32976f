namespace DaltaRen.Shared.LicenseDecrypt.Core
{
    public interface IPInvokeDecryptionWorkflow : ICoreDecryptionWorkflow
    {
    }
}
