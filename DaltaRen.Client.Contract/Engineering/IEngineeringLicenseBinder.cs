using System.Collections.Generic;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.Contract.Engineering
{
    /// <summary>
    /// Binds licenses on the engineering system. A license whose status forbids binding surfaces as
    /// InvalidLicenseStatusException, which carries that license in its License property.
    /// </summary>
    public interface IEngineeringLicenseBinder
    {
        /// <summary>
        /// Sets the license as the products license to activate the commissioning mode. The licenses will be bound on the engineering system.
        /// </summary>
        /// <param name="licenses">The licenses to bind.</param>
        /// <param name="updateRepository">is update license in repository while binding</param>
        /// <exception cref="InvalidLicenseStatusException">If the license cannot be used to activate the commissioning mode according to its status.</exception>
        /// <returns>Task</returns>
        Task BindLicensesAsync(IEnumerable<ILicense> licenses, bool updateRepository = true);
    }
}
