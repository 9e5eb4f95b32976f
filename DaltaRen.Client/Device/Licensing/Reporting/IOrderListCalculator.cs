/*
 * Declares computing the order article infos for one license demand, returned as an array.
 */
using DaltaRen.Client.Contract.Device.Licensing;


namespace DaltaRen.Client.Device.Licensing.Reporting
{
    internal interface IOrderListCalculator
    {
        LicenseOrderArticleInfo[] CalculateArticleInfos(ILicenseDemand demand);
    }
}
