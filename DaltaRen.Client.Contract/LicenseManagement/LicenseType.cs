namespace DaltaRen.Client.Contract.LicenseManagement
{
    public enum LicenseType
    {
        Other = 0,
        Runtime = 1,
        RuntimeEvaluationExtension = 2,
        Trial = 3
    }
}
