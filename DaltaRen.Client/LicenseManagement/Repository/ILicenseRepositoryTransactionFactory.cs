/*
 * Creates a concrete license repository transaction, not the interface type.
 */
namespace DaltaRen.Client.LicenseManagement.Repository
{
    internal interface ILicenseRepositoryTransactionFactory
    {
        LicenseRepositoryTransaction CreateTransaction();
    }
}
