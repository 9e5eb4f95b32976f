/*
 * Builds license models from a persisted license, from a validation result, or from a raw license
 * key together with a customer name.
 */
using DaltaRen.Client.ContractModels;
using DaltaRen.Client.LicenseManagement.Validation;
using DaltaRen.Client.PersistenceModels;

namespace DaltaRen.Client.LicenseManagement
{
    internal interface ILicenseModelCreator
    {
        LicenseModel FromPersistenceModel(License persistenceModel);
        LicenseModel FromValidationResult(LicenseValidationResult licenseValidationResult);
        LicenseModel FromLicenseKey(string licenseKey, string customerName);
    }
}
