/*
 * Pulls license data from the online service and reports which kinds of license information were
 * refreshed through a single event. SynchronizeLicenseInformationAsync first checks that the
 * service can be reached. It then runs the article sync, the status-description sync and a
 * sequential status-track, blacklist and status chain side by side, and waits for all three before
 * building the event payload. The same event is also raised on its own whenever the article or
 * status-description managers signal an update; the constructor subscribes to those signals.
 */
#region Using

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using DaltaRen.Client.Contract.Integration;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.Contract.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Client.LicenseManagement.ArticleManagement;
using DaltaRen.Client.LicenseManagement.StatusTracking;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.Utilities.Event;

#endregion

namespace DaltaRen.Client.LicenseManagement.DrmServiceCommunication
{
    /// <summary>
    /// Synchronizes the license data with the online service.
    /// </summary>
    [Export(typeof(IDrmServiceSynchronizer))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class DrmServiceSynchronizer : IDrmServiceSynchronizer
    {
        #region Members

        /// <summary>
        /// Subscribers get the list of synchronized categories either from a completed run or from
        /// a single manager update, so the same category can be reported through both paths.
        /// </summary>
        public event EventHandler<LicenseInformationSynchronizedEventArgs> LicenseInformationSynchronized;
        private readonly ILogger _logger;
        private readonly ILicenseArticleManager _articleRepository;
        private readonly ILicenseStatusDescriptionManager _statusDescriptionRepository;
        private readonly ILicenseBlacklistManager _blacklistManager;
        private readonly ILicenseStatusTrackManager _licenseStatusTrackManager;
        private readonly ILicenseStatusSynchronizer _licenseStatusSynchronizer;
        private readonly IEnvironment _environment;

        #endregion


        #region Construction

        [ImportingConstructor]
        public DrmServiceSynchronizer(
            ILoggerFactory loggerFactory,
            ILicenseArticleManager articleRepository,
            ILicenseStatusDescriptionManager statusDescriptionRepository,
            ILicenseBlacklistManager blacklistManager,
            ILicenseStatusTrackManager licenseStatusTrackManager,
            ILicenseStatusSynchronizer licenseStatusSynchronizer,
            IEnvironment environment
        )
        {
            _logger = loggerFactory.GetLogger(typeof(DrmServiceSynchronizer));
            _articleRepository = articleRepository;
            // Hooking the managers' update events here lets database-side changes reach
            // subscribers even outside a full synchronization run.
            _articleRepository.LicenseArticleRepositoryUpdated += LicenseArticleRepositoryOnUpdated;
            _statusDescriptionRepository = statusDescriptionRepository;
            _statusDescriptionRepository.StatusDescriptionUpdated += StatusDescriptionOnUpdated;
            _blacklistManager = blacklistManager;
            _licenseStatusTrackManager = licenseStatusTrackManager;
            _licenseStatusSynchronizer = licenseStatusSynchronizer;
            _environment = environment;
        }

        #endregion


        #region Public Functions

        /// <summary>
        /// Obtains license data from the online service.
        /// </summary>
        public async Task SynchronizeLicenseInformationAsync()
        {
            try
            {
                _logger.Debug($"Starting license information synchronization.");
                // Offline runs return early without raising the event; the finally block still
                // logs completion.
                if (!_environment.CanContactOnlineService)
                {
                    _logger.Info($"Online service not available, resuming synchronization later.");
                    return;
                }

                // All three tasks are started before any await, so the three chains run
                // concurrently.
                var articleTask = _articleRepository.SynchronizeLicenseArticlesAsync();
                var statusTask = _statusDescriptionRepository.SynchronizeStatusDescriptionAsync();
                var statusAndBlacklistTask = SynchronizeLicenseStatusAndBlacklistAsync();
                // If any task faults, awaiting WhenAll rethrows its exception once all three have
                // finished, so no event is raised for a partial run.
                await Task.WhenAll(articleTask, statusTask, statusAndBlacklistTask).ConfigureAwait(false);

                // Raise notifiction events not until everything is completely synchronized
                var articleHasChanges = (await articleTask.ConfigureAwait(false)).HasChanges;
                // These tasks have already completed, so awaiting them again only reads their
                // results. Because of ConfigureAwait(false), the event may be raised on a
                // thread-pool thread.
                var statusHasChanges = (await statusTask.ConfigureAwait(false)).HasChanges;
                EvaluateSynchronizationResult(articleHasChanges, statusHasChanges);
            }
            finally
            {
                // Runs on success, on the offline early return and when an exception propagates.
                _logger.Debug($"All tasks for license synchronization completed.");
            }
        }

        #endregion


        #region Private Functions

        /// <summary>
        /// Raise notification Events.
        /// </summary>
        /// <param name="articleHasChanges">Signals if article management has changes.</param>
        /// <param name="statusHasChanges">Signals if status description management has changes.</param>
        private void EvaluateSynchronizationResult(bool articleHasChanges, bool statusHasChanges)
        {
            // Determine what type of license information was synchronized
            var synchronizedLicenseInfo = new List<LicenseInformation>
            {
                LicenseInformation.LicenseBlacklist, LicenseInformation.LicenseStatus, LicenseInformation.LicenseStatusTrack,
            };
            // Only article and status-description syncs report whether anything changed; the other
            // three categories are always listed. Example: articles changed and descriptions did
            // not, so the list is Blacklist, Status, StatusTrack, Article.
            if (articleHasChanges)
            {
                synchronizedLicenseInfo.Add(LicenseInformation.LicenseArticle);
            }

            if (statusHasChanges)
            {
                synchronizedLicenseInfo.Add(LicenseInformation.LicenseStatusDescription);
            }

            // Communicate possible updates of license information
            EventHelper.RaiseEvent(this, LicenseInformationSynchronized,
                new LicenseInformationSynchronizedEventArgs(synchronizedLicenseInfo.AsReadOnly())
            );
        }


        /// <summary>
        /// Notify other Components when status description has changed (Database change).
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        private void StatusDescriptionOnUpdated(object sender, EventArgs e)
        {
            // A database-side change of status descriptions is forwarded with only that one
            // category.
            EventHelper.RaiseEvent(this, LicenseInformationSynchronized,
                new LicenseInformationSynchronizedEventArgs(LicenseInformation.LicenseStatusDescription)
            );
        }

        /// <summary>
        /// Notify other Components when LicenseArticleRepositoryUpdated has changed (Database change).
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void LicenseArticleRepositoryOnUpdated(object sender, EventArgs e)
        {
            // Same as above, but for license articles.
            EventHelper.RaiseEvent(this, LicenseInformationSynchronized,
                new LicenseInformationSynchronizedEventArgs(LicenseInformation.LicenseArticle)
            );
        }


        /// <summary>
        /// Synchronizes the license status tracks and license blacklist asynchronous.
        /// </summary>
        /// <returns></returns>
        private async Task SynchronizeLicenseStatusAndBlacklistAsync()
        {
            // The steps run strictly in this order: the status tracks first, then the blacklist,
            // then the license status. A failure in any step skips the ones after it, and the
            // exception surfaces through the caller's WhenAll.
            await _licenseStatusTrackManager.SynchronizeLicenseStatusAsync().ConfigureAwait(false);
            await _blacklistManager.SynchronizeLicenseBlacklistAsync().ConfigureAwait(false);
            await _licenseStatusSynchronizer.SynchronizeLicenseStatusAsync().ConfigureAwait(false);
        }

        #endregion
    }
}
