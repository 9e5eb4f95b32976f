namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// Article numbers are compared through this helper rather than with plain string equality.
    /// </summary>
    public interface ILicenseArticleHelper
    {
        bool IsTheSameArticleNumber(string left, string right);
    }
}
