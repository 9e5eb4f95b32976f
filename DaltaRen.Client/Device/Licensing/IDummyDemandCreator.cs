/*
 * Declares building dummy license demands from device demand info. The single form works from one
 * license article and returns the concrete LicenseDemand, while the device form returns a
 * read-only set built from the valid firmware licenses passed in.
 */
using DaltaRen.Client.Contract.Device.Licensing;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Shared.Infrastructure.License;
using System.Collections.Generic;


namespace DaltaRen.Client.Device.Licensing
{
    internal interface IDummyDemandCreator
    {
        LicenseDemand CreateDummyLicenseDemand(IDeviceLicenseDemandInfo deviceInfo, ILicenseArticle article);

        IReadOnlyCollection<ILicenseDemand> CreateDummyDemandsForDevice(IDeviceLicenseDemandInfo deviceInfo, IReadOnlyCollection<ILicense> allValidFirmwareLicenses);
    }
}
