/*
 * Groups status-track additions in a disposable transaction; each track takes a key, a customer
 * name, both statuses and a hardware id, and the transaction ends with Commit or Cancel.
 */
using System;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.LicenseManagement.StatusTracking
{
    /// <summary>
    /// Track license status change in a transaction
    /// </summary>
    public interface ILicenseStatusTrackTransaction : IDisposable
    {
        bool AnyPendingChanges { get; }

        void AddTrack(
            string licenseKey,
            string customerName,
            LicenseStatus previousStatus,
            LicenseStatus newStatus,
            string hardwareId);

        void Commit();

        void Cancel();
    }
}
