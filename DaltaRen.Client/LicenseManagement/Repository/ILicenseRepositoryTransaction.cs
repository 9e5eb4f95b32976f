/*
 * Disposable transaction that batches license status updates, reports whether changes are pending,
 * and ends with Commit or Cancel.
 */
using System;
using System.Collections.Generic;
using DaltaRen.Client.Contract.LicenseManagement;

namespace DaltaRen.Client.LicenseManagement.Repository
{
    internal interface ILicenseRepositoryTransaction : IDisposable
    {
        bool AnyPendingChanges { get; }

        void UpdateLicenseStatus(IEnumerable<ILicense> licenses);

        void Commit();

        void Cancel();
    }
}
