/*
 * Asynchronously creates licensing handlers, either for a product named by short article number or
 * for an add-on license requirement.
 */
using System.Threading.Tasks;
using DaltaRen.Client.Contract.Integration;

namespace DaltaRen.Client.LicenseManagement.Engineering.Licensing
{
    internal interface IProductLicensingHandlerFactory
    {
        Task<IProductLicensingHandler> CreateProductLicensingHandlerInstanceAsync(string shortArticleNumber);

        Task<IProductLicensingHandler> CreateAddonLicensingHandlerInstanceAsync(
            IAddonLicenseRequirement addonLicenseRequirement);
    }
}
