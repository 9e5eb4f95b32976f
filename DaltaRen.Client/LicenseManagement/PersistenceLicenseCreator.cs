/*
 * Maps a contract license to a persistence record for storage. The status enum is stored as a byte
 * that LicenseModelCreator parses back, reading undefined bytes as NotValid. Article, serial
 * number and license type are not copied; FromPersistenceModel rebuilds them by validating the
 * stored key again.
 */
using System.ComponentModel.Composition;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.PersistenceModels;

namespace DaltaRen.Client.LicenseManagement
{
    [Export(typeof(IPersistenceLicenseCreator))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class PersistenceLicenseCreator : IPersistenceLicenseCreator
    {
        public License FromLicenseContractModel(ILicense license)
        {
            return new License
            {
                LicenseKey = license.LicenseKey,
                CustomerName = license.CustomerName,
                Status = (byte)license.Status,
                IsBlocked = license.IsBlocked,
                DeviceId = license.DeviceId,
                HardwareId = license.HardwareId,
                MacAddress = license.MacAddress,
                CanReset = license.CanReset,
                ExpirationDate = license.ExpirationDate,
            };
        }
    }
}
