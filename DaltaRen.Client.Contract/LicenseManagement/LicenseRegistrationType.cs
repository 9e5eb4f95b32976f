namespace DaltaRen.Client.Contract.LicenseManagement
{
    public enum LicenseRegistrationType
    {
        Personal = 0,
        Anonymous = 1,
        Asset = 2
    }
}
