/*
 * Collects license status transitions in memory until a caller commits or cancels them. AddTrack
 * stamps each transition with the current UTC time and version 0, then appends it to a list that
 * StatusTransitions exposes directly. Commit raises Committing so subscribers can read that list,
 * then clears it; Cancel clears it without raising anything. The first Dispose raises
 * DisposeRequested, and after that AddTrack, Commit and Cancel throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Contract.Logging;

namespace DaltaRen.Client.LicenseManagement.StatusTracking
{
    /// <summary>
    /// MEF shared creation policy: a container hands the same instance to every importer, so all of
    /// them add to one pending list.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class LicenseStatusTrackTransaction : ILicenseStatusTrackTransaction, IDisposable
    {
        #region Private Fields
        
        /// <summary>
        /// Pending transitions: AddTrack appends to it, and Commit and Cancel empty it.
        /// StatusTransitions returns this same list, so callers can change it directly.
        /// </summary>
        private readonly IList<StatusTransition> statusTransitions;
        private readonly ILogger logger;

        #endregion Private Fields

        #region Public Events

        /// <summary>
        /// Raised by Commit before the list is cleared, so handlers must read or copy
        /// StatusTransitions during the call.
        /// </summary>
        public event EventHandler Committing;

        /// <summary>
        /// Raised at most once, from the first Dispose call made with disposing true.
        /// </summary>
        public event EventHandler DisposeRequested;

        #endregion Public Events

        #region Public Properties

        public IList<StatusTransition> StatusTransitions => statusTransitions;

        /// <summary>
        /// True while at least one transition is waiting; it does not check for disposal.
        /// </summary>
        public bool AnyPendingChanges => StatusTransitions.Any();

        #endregion Public Properties

        #region Private Properties

        private bool IsDisposed { get; set; }

        #endregion Private Properties

        #region Constructors

        public LicenseStatusTrackTransaction(ILoggerFactory loggerFactory)
        {
            statusTransitions = new List<StatusTransition>();
            logger = loggerFactory.GetLogger(typeof(LicenseStatusTrackTransaction));
        }

        #endregion Constructors

        #region Public Methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void AddTrack(string licenseKey, string customerName, LicenseStatus currentStatus, LicenseStatus requestedStatus, string hardwareId)
        {
            CheckIfDisposed();
            logger.DebugFormat(
                "Tracking status transition for license key {0} of customer {1} (version: 0). " +
                "The previous status was {2}, the new requested status is {3}.",
                LicenseFormatter.GetMaskedLicenseKey(licenseKey), customerName, currentStatus, requestedStatus, hardwareId);

            StatusTransition newTransition = CreateStatusTransitionFromLicense(licenseKey, customerName, currentStatus, requestedStatus, hardwareId);

            // Nothing merges duplicates, so tracking the same key twice leaves two entries.
            StatusTransitions.Add(newTransition);
        }

        public void Commit()
        {
            CheckIfDisposed();
            logger.DebugFormat("Committing transaction with {0} track status transitions...", StatusTransitions.Count);

            // Handlers run synchronously here; if one throws, the Clear below is skipped and the
            // transitions stay pending.
            Committing?.Invoke(this, EventArgs.Empty);

            // A second Commit with no new tracks still raises Committing, but with an empty list.
            StatusTransitions.Clear();

            logger.Debug("Committing transaction completed");
        }

        public void Cancel()
        {
            CheckIfDisposed();
            logger.Debug("Cancelling transaction before commit...");

            StatusTransitions.Clear();
        }

        #endregion Public Methods

        #region Protected Methods
        
        /// <summary>
        /// The IsDisposed guard turns repeated calls into no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }

            // Called with false, it raises no event but still marks the instance disposed.
            if (disposing)
            {
                DisposeRequested?.Invoke(this, EventArgs.Empty);
            }

            IsDisposed = true;
        }

        #endregion Protected Methods

        #region Private Methods

        private static StatusTransition CreateStatusTransitionFromLicense(
            string licenseKey, string customerName, LicenseStatus currentStatus, LicenseStatus requestedStatus, string hardwareId)
        {
            // ChangeDate records when the transition was tracked, not when it is committed.
            return new StatusTransition
            {
                LicenseKey = licenseKey,
                ChangeDate = DateTime.UtcNow,
                HardwareId = hardwareId,
                NewStatus = requestedStatus,
                CustomerName = customerName,
                PreviousStatus = currentStatus,
                Version = 0
            };
        }
        
        private void CheckIfDisposed()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("The 'LicenseStatusTrackTransaction' instance is disposed already");
            }
        }

        #endregion Private Methods
    }
}
