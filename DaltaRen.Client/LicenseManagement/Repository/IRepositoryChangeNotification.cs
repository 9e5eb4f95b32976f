using System;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Shared.Infrastructure.Utilities.Event;

namespace DaltaRen.Client.LicenseManagement.Repository
{
    /// <summary>
    /// Notify about license event, include add, delete, and change of license status
    /// </summary>
    internal interface IRepositoryChangeNotification
    {
        /// <summary>
        /// Event fires when adding licenses
        /// </summary>
        event AsyncEventHandler<AddingLicenseEventArgs> AddingLicenses;

        /// <summary>
        /// Event fires when deleting licenses
        /// </summary>
        event AsyncEventHandler<LicensesChangedEventArgs> DeletingLicenses;

        /// <summary>
        /// Unlike the async Adding and Deleting events, these past-tense events use plain
        /// synchronous handlers.
        /// </summary>
        event EventHandler<LicensesChangedEventArgs> LicensesAdded;

        event EventHandler<LicensesChangedEventArgs> LicensesDeleted;

        /// <summary>
        /// Raised when license status changes without licenses being added or removed.
        /// </summary>
        event EventHandler<LicensesChangedEventArgs> LicensesStatusUpdated;

        /// <summary>
        /// Raised as the notifier is disposed, letting subscribers detach.
        /// </summary>
        event EventHandler Disposing;
    }
}
