using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DaltaRen.Client.Contract.LicenseManagement
{
    /// <summary>
    /// Central store of licenses; every content change raises its specific event followed by
    /// RepositoryUpdated.
    /// </summary>
    public interface ILicenseRepository
    {
        event EventHandler<BeforeDeleteEventArgs> BeforeDelete;

        event EventHandler<LicensesChangedEventArgs> LicensesAdded;

        event EventHandler<LicensesChangedEventArgs> LicensesDeleted;

        event EventHandler<LicensesChangedEventArgs> LicensesStatusUpdated;

        /// <summary>
        /// Raised, when a repository content change is completed. The event is raised in addition to other events.
        /// </summary>
        event EventHandler RepositoryUpdated;

        IReadOnlyCollection<ILicense> GetLicenses();

        IReadOnlyCollection<ILicense> GetAllLicenses();

        IReadOnlyCollection<ILicense> GetFreeRuntimeLicenses();

        /// <summary>
        /// Optional defaults are compiled into each call site, so changing synchronizeWithServer =
        /// true has no effect on callers until they are recompiled.
        /// </summary>
        Task<IReadOnlyCollection<ILicense>> AddLicensesAsync(IEnumerable<string> licenseKeys, string customerName, bool synchronizeWithServer = true);
        /// <summary>
        /// This overload sets no synchronizeWithServer value.
        /// </summary>
        Task<IReadOnlyCollection<ILicense>> AddLicensesAsync(IEnumerable<string> licenseKeys, string customerName, CancellationToken cancellationToken);
        Task<IReadOnlyCollection<ILicense>> AddLicensesAsync(IEnumerable<string> licenseKeys, string customerName, bool synchronizeWithServer, CancellationToken cancellationToken);

        IReadOnlyCollection<ILicense> FromLicenseKeys(IEnumerable<string> licenseKeys, string customerName);

        ILicense FromLicenseKey(string licenseKey, string customerName);

        /// <summary>
        /// Takes the raw bytes from a device file together with the storage hardware id that
        /// belongs to it.
        /// </summary>
        IReadOnlyCollection<ILicense> FromEncryptedLicenseData(byte[] encryptedLicenseData, byte[] hardwareId);

        /// <summary>
        /// addTrack and synchronizeWithServer default to true, and these defaults are also compiled
        /// into each call site.
        /// </summary>
        Task DeleteLicensesAsync(IEnumerable<string> licenseKeys, bool addTrack = true, bool synchronizeWithServer = true);
        Task DeleteLicensesAsync(IEnumerable<string> licenseKeys, bool addTrack, bool synchronizeWithServer, CancellationToken cancellationToken);
        /// <summary>
        /// This overload sets neither addTrack nor synchronizeWithServer.
        /// </summary>
        Task DeleteLicensesAsync(IEnumerable<string> licenseKeys, CancellationToken cancellationToken);

        bool CanDelete(ILicense license);

        /// <summary>
        /// Batch form that pairs each license with its own IsAllowed flag instead of one answer for
        /// all.
        /// </summary>
        IReadOnlyCollection<ILicenseOperationCheckResult<ILicense>> CanDelete(IEnumerable<ILicense> licenses);
    }
}
