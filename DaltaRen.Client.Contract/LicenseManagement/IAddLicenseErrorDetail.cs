namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// Also carries the customer name, because keys are added together with a customer name in
    /// AddLicensesAsync.
    /// </summary>
    public interface IAddLicenseErrorDetail
    {
        string LicenseKey { get; }

        string CustomerName { get; }

        AddLicenseError Error { get; }
    }
}
