namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// T is covariant: a result for a derived license type can be used where
    /// ILicenseOperationCheckResult&lt;ILicense&gt; is expected. T must stay in output positions
    /// only.
    /// </summary>
    public interface ILicenseOperationCheckResult<out T>
    {
        T License { get; }
        bool IsAllowed { get; }
    }
}
