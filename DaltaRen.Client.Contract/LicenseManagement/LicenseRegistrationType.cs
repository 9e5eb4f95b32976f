namespace DaltaRen.Client.Contract.LicenseManagement
{
    public enum LicenseRegistrationType
    {
        Personal = 0,
        Anonymous = 1,

        Registered = Personal,
        Offline = Personal,
        Online = Anonymous,
        Asset = 2
    }
}
