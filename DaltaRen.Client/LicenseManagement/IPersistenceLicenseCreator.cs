/*
 * Converts a contract license into the persisted license model for storage.
 */
using DaltaRen.Client.PersistenceModels;

namespace DaltaRen.Client.LicenseManagement
{
    internal interface IPersistenceLicenseCreator
    {
        License FromLicenseContractModel(Contract.LicenseManagement.ILicense license);
    }
}
