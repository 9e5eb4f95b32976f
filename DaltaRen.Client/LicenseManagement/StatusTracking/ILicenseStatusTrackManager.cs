/*
 * Records license status transitions as tracks, directly or through a transaction, and
 * synchronizes them with the DRM service. Tracks can be added from a persisted license or from a
 * key and customer name, with or without an explicit previous status, and each one carries a
 * hardware id. A list of service transitions can be synchronized to get per-license results.
 */
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Contract.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Client.PersistenceModels;
using DaltaRen.Shared.Infrastructure.ServiceContract;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DaltaRen.Client.LicenseManagement.StatusTracking
{
    /// <summary>
    /// Manages <c>LicenseStatusTrack</c>
    /// </summary>
    public interface ILicenseStatusTrackManager : ILicenseStatusTrackSynchronizer
    {
        event EventHandler<LicensesActivatedEventArgs> LicensesActivated;

        ILicenseStatusTrackTransaction BeginTransaction();

        bool AnyPendingTracks { get; }

        /// <summary>
        /// This overload takes no previous status, unlike the four-argument overload below it.
        /// </summary>
        void AddTrack(License license, LicenseStatus newStatus, string hardwareId);

        void AddTrack(
            License license,
            LicenseStatus previousStatus,
            LicenseStatus newStatus,
            string hardwareId);

        /// <summary>
        /// Matches the transaction's AddTrack signature and serves callers that hold only a key and
        /// customer name, not a persisted license.
        /// </summary>
        void AddTrack(
            string licenseKey,
            string customerName,
            LicenseStatus previousStatus,
            LicenseStatus newStatus,
            string hardwareId);

        /// <summary>
        /// Remove any status transitions which violate forbidden status transitions, should be called before <c>PersistTracks(IEnumerable&lt;StatusTransition&gt;)</c>
        /// </summary>
        IEnumerable<StatusTransition> FilterForbiddenStatusTransitions(
            IEnumerable<StatusTransition> transitions);

        /// <summary>
        /// Persist all transitions locally, should be called after <c>FilterForbiddenStatusTransitions(IEnumerable&lt;StatusTransition&gt;)</c>
        /// </summary>
        void PersistTracks(IEnumerable<StatusTransition> statusTransitions);
        /// <summary>
        /// Takes a mutable list of service transitions and returns a read-only collection of
        /// synchronization results.
        /// </summary>
        Task<IReadOnlyCollection<SynchronizeLicenseStatusResult>> SynchronizeLicenseStatusAsync(IList<LicenseStatusTransition> transitions);
    }
}
