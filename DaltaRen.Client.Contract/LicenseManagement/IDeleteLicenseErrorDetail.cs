namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// Unlike adding, deleting needs only the key, so no customer name is carried.
    /// </summary>
    public interface IDeleteLicenseErrorDetail
    {
        string LicenseKey { get; }

        DeleteLicenseError Error { get; }
    }
}
