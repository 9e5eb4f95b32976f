/*
 * Tracks a trial period for each addon. Under a file lock, it loads the saved evaluation records
 * through a repository and recomputes each addon's status from the current time and its licensing
 * state. It then exposes the results as an in-memory status list and a change event.
 * InitializeAsync loads and then saves. The repository's update event reloads without saving and
 * raises the event with every status. StartEvaluationAsync adds a record for an addon, and
 * ExtendEvaluationPeriodAsync resets all records to 30 days. The loaded collection, the status
 * list and the loaded flag are shared by these paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using DaltaRen.Client.Bootstrapping;
using DaltaRen.Client.Contract.Engineering;
using DaltaRen.Client.Contract.Integration;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.LicenseManagement.Engineering.Evaluation.Repository;
using DaltaRen.Client.PersistenceModels;
using DaltaRen.Client.Threading.FileSystem;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.Utilities.Event;

namespace DaltaRen.Client.LicenseManagement.Engineering.Evaluation
{
    /// <summary>
    /// A single shared part is exported under both contracts, so the bootstrapper and consumers
    /// work on the same collection and status list.
    /// </summary>
    [Export(typeof(IInitializable))]
    [Export(typeof(IAddonEvaluationManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class AddonEvaluationManager : IAddonEvaluationManager, IInitializable
    {
		/// <summary>
		/// Backing delegate for AddonEvaluationStatusChanged; the accessors below change it without
		/// a lock.
		/// </summary>
		private EventHandler<AddonEvaluationStatusChangedEventArgs> addonEvaluationStatusChanged;

		/// <summary>
		/// Load and save go through this accessor, and its EvaluationRepositoryUpdated event drives
		/// the reload wired up in the constructor.
		/// </summary>
		private readonly IEvaluationRepositoryAccessor<AddonEvaluationInfoCollection> evaluationInfoRepository;

		private readonly IEvaluationStatusCalculator evaluationStatusCalculator;

		private readonly IDrmIntegration drmIntegration;

		/// <summary>
		/// Resolved only on first use, inside UpdateEvaluationStatuses, to read each addon's
		/// licensing status.
		/// </summary>
		private readonly Lazy<IAddonLicensingManager> addonLicensingManagerLazy;

		private readonly ILogger logger;

		/// <summary>
		/// Guards the addon evaluation file during load, update and save.
		/// </summary>
		private readonly IDrmFileLocker evalFileLocker;

		/// <summary>
		/// Overwritten for every record checked, so after a pass it holds the result for the last
		/// record.
		/// </summary>
		private bool isSystemDateTimeChangedBack;

		/// <summary>
		/// Rebuilt by UpdateEvaluationStatuses, appended to by StartAddonEvaluationAsync and
		/// changed in place by ExtendEvaluationPeriodAsync.
		/// </summary>
		private readonly List<AddonEvaluationStatus> addonEvaluationStatuses = new List<AddonEvaluationStatus>();

		/// <summary>
		/// Holds either the loaded records or, if loading failed, a fresh empty collection from
		/// TryLoadEvaluationInfo.
		/// </summary>
		private AddonEvaluationInfoCollection evaluationInfoCollection;

		/// <summary>
		/// Result of the last load attempt. It decides whether changes are saved and whether a new
		/// evaluation gets 30 days or 0.
		/// </summary>
		private bool isEvaluationInfoLoaded;

		[ImportingConstructor]
        public AddonEvaluationManager(IEvaluationRepositoryAccessor<AddonEvaluationInfoCollection> evaluationInfoRepository, IEvaluationStatusCalculator evaluationStatusCalculator, DaltaRen.Client.IO.IDrmPathProvider pathProvider, IDrmIntegration drmIntegration, Lazy<IAddonLicensingManager> addonLicensingManagerLazy, ILoggerFactory loggerFactory, IDrmFileLocker evalFileLocker)
        {
            this.evaluationInfoRepository = evaluationInfoRepository;
            // On an external repository update this reloads without forcing a save, then raises
            // the event with a snapshot of every current status.
            this.evaluationInfoRepository.EvaluationRepositoryUpdated += new AsyncEventHandler(async (object _, EventArgs __) =>
            {
                await InitializeInternalAsync(false).ConfigureAwait(continueOnCapturedContext: false);
                RaiseAddonEvaluationStatusChanged(addonEvaluationStatuses.OfType<IAddonEvaluationStatus>().ToArray());
            });
            this.evaluationStatusCalculator = evaluationStatusCalculator;
            this.drmIntegration = drmIntegration;
            this.addonLicensingManagerLazy = addonLicensingManagerLazy;
            this.evalFileLocker = evalFileLocker;
            logger = loggerFactory.GetLogger(typeof(AddonEvaluationManager));
        }

        public event EventHandler<AddonEvaluationStatusChangedEventArgs> AddonEvaluationStatusChanged
        {
            add
            {
                // Compare-exchange loop: combine the delegates and swap them in only if the field
                // still holds what was read, otherwise retry with the newer value.
                EventHandler<AddonEvaluationStatusChangedEventArgs> eventHandler = addonEvaluationStatusChanged;
                EventHandler<AddonEvaluationStatusChangedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    EventHandler<AddonEvaluationStatusChangedEventArgs> value2 = (EventHandler<AddonEvaluationStatusChangedEventArgs>)System.Delegate.Combine(eventHandler2, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref addonEvaluationStatusChanged, value2, eventHandler2);
                }
                while (eventHandler != eventHandler2);
            }
            remove
            {
                // Same retry pattern as add, using Delegate.Remove.
                EventHandler<AddonEvaluationStatusChangedEventArgs> eventHandler = addonEvaluationStatusChanged;
                EventHandler<AddonEvaluationStatusChangedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    EventHandler<AddonEvaluationStatusChangedEventArgs> value2 = (EventHandler<AddonEvaluationStatusChangedEventArgs>)System.Delegate.Remove(eventHandler2, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref addonEvaluationStatusChanged, value2, eventHandler2);
                }
                while (eventHandler != eventHandler2);
            }
        }

        /// <summary>
        /// Each call builds a new array, so later clears or adds on the internal list do not change
        /// it; the status objects inside are still shared.
        /// </summary>
        public IReadOnlyCollection<IAddonEvaluationStatus> AddonEvaluationStatusCollection => addonEvaluationStatuses.OfType<IAddonEvaluationStatus>().ToArray();

        public int Priority => 0;

        public async Task StartEvaluationAsync(Guid addonKey)
        {
            logger.InfoFormat("Starting evaluation for addon with GUID {0}!", addonKey);
            if (!HasAddonLicenseRequirements())
            {
                logger.Debug("No addon license requirements found! Evaluation not possible.");
                return;
            }
            // This only logs and carries on. StartAddonEvaluationAsync reloads anyway and gives 0
            // days if the load still fails.
            if (!isEvaluationInfoLoaded)
            {
                logger.Warn("No Evaluation is possible");
            }
            
            // All is true when no requirement has this product key, so unknown addons are rejected
            // here.
            if (drmIntegration.AddonLicenseRequirementsInfo.AddonLicenseRequirements.All(a => a.ProductKey != addonKey))
            {
                logger.WarnFormat("No license requirements found for addon {0}, but start of evaluation was requested!", addonKey);
            }
            else
            {
                await StartAddonEvaluationAsync(addonKey).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        public IAddonEvaluationStatus GetAddOnEvaluationStatus(Guid productKey)
        {
            if (!HasAddonLicenseRequirements())
            {
                logger.Info("No addon license requirements found! Evaluation not possible.");
                // With no addon requirements, every addon counts as Complete with 0 days; an addon
                // with no status entry gets the same result below.
                return new AddonEvaluationStatus(productKey, EvaluationStatus.Complete, 0);
            }
            return addonEvaluationStatuses.FirstOrDefault((AddonEvaluationStatus a) => a.ProductKey.Equals(productKey)) ?? new AddonEvaluationStatus(productKey, EvaluationStatus.Complete, 0);
        }

        public async Task ExtendEvaluationPeriodAsync()
        {
            logger.InfoFormat("Extending evaluation for all active addons", Array.Empty<object>());
            if (!HasAddonLicenseRequirements())
            {
                logger.Info("No addon license requirements found! Evaluation not possible.");
            }
            else
            {
                List<AddonEvaluationStatus> evalsExtended = new List<AddonEvaluationStatus>();
                // Resets the persisted records; the loop below applies the same reset to the
                // in-memory statuses.
                foreach (AddonEvaluationInfo item in evaluationInfoCollection.AddOnEvaluationInfoItems)
                {
                    item.RemainingDays = 30;
                }
                foreach (AddonEvaluationStatus item2 in addonEvaluationStatuses)
                {
                    // Only statuses whose days actually change are reported. A status at 12 days
                    // is included, while one already at 30 is not, though it is still set to
                    // InEvaluation.
                    if (item2.RemainingDays != 30)
                    {
                        evalsExtended.Add(item2);
                    }
                    item2.RemainingDays = 30;
                    item2.EvaluationStatus = EvaluationStatus.InEvaluation;
                }
                // Saves only when the last load succeeded, so a fallback empty collection is never
                // written. The event below is raised either way.
                if (isEvaluationInfoLoaded)
                {
                    IFileMutexHandle fileMutexHandle = await evalFileLocker.LockAddonEvaluationFileAsync().ConfigureAwait(continueOnCapturedContext: false);
                    using (fileMutexHandle)
                    {
                        SaveEvaluationInfo(evaluationInfoCollection);
                    }
                }
                else
                {
                    logger.Warn("no evaluation defined so far");
                }
                RaiseAddonEvaluationStatusChanged(evalsExtended.ToArray<IAddonEvaluationStatus>());
            }
        }

        public async Task InitializeAsync()
        {
            // forceSave is true, so the recalculated days and new LastStartedDate stamps are
            // persisted at startup.
            await InitializeInternalAsync(true);
        }

        private static AddonEvaluationStatus CreateAddonEvaluationStatus(Guid productGuid, int remainingDays)
        {
            // For example, 5 days gives InEvaluation, while 0 or a negative count gives
            // EvaluationExpired.
            EvaluationStatus evaluationStatus = ((remainingDays > 0) ? EvaluationStatus.InEvaluation : EvaluationStatus.EvaluationExpired);
            return new AddonEvaluationStatus(productGuid, evaluationStatus, remainingDays);
        }

        private async Task InitializeInternalAsync(bool forceSave)
        {
            logger.Debug("Start initialization.");
            if (!HasAddonLicenseRequirements())
            {
                logger.Info("No addon license requirements found! Evaluation not possible.");
            }
            else
            {
                // Load, status update and optional save all happen under one hold of the file
                // lock.
                IFileMutexHandle fileMutexHandle = await evalFileLocker.LockAddonEvaluationFileAsync().ConfigureAwait(continueOnCapturedContext: false);
                using (fileMutexHandle)
                {
                    // If loading fails, the collection becomes empty and the status list keeps its
                    // previous entries, because UpdateEvaluationStatuses is not called.
                    isEvaluationInfoLoaded = TryLoadEvaluationInfo(out evaluationInfoCollection);
                    if (!isEvaluationInfoLoaded)
                    {
                        ILogger iLogger = logger;
                        iLogger.Warn("No Evaluation File Lock Activated .Evaluation is not Possible\n Init Status");
                    }
                    else
                    {
                        // One timestamp is read for the whole pass and becomes every record's new
                        // LastStartedDate.
                        DateTime currentDateTime = evaluationStatusCalculator.GetCurrentDateTime();
                        UpdateEvaluationStatuses(isEvaluationInfoLoaded, evaluationInfoCollection, currentDateTime);
                        if (forceSave)
                        {
                            SaveEvaluationInfo(evaluationInfoCollection);
                        }
                    }
                }
            }
        }

        private bool HasAddonLicenseRequirements()
        {
            return drmIntegration.AddonLicenseRequirementsInfo.AddonLicenseRequirements.Any();
        }

        private async Task StartAddonEvaluationAsync(Guid productKey)
        {
            IFileMutexHandle fileMutexHandle = await evalFileLocker.LockAddonEvaluationFileAsync().ConfigureAwait(continueOnCapturedContext: false);
            using (fileMutexHandle)
            {
                // Reloads and recomputes first, so the duplicate check below sees the persisted
                // records.
                await InitializeInternalAsync(false).ConfigureAwait(continueOnCapturedContext: false);
                if (evaluationInfoCollection.AddOnEvaluationInfoItems.Any((AddonEvaluationInfo a) => a.ProductGuid == productKey))
                {
                    logger.WarnFormat("Start evaluation requested for addon with GUID: {0}, but evaluation info already exists!", productKey);
                    return;
                }
                // If the load failed, RemainingDays is 0, so the new status is EvaluationExpired.
                AddonEvaluationInfo addonEvaluationInfo = new AddonEvaluationInfo
                {
                    ProductGuid = productKey,
                    LastStartedDate = evaluationStatusCalculator.GetCurrentDateTime(),
                    RemainingDays = (isEvaluationInfoLoaded ? 30 : 0)
                };
                evaluationInfoCollection.AddOnEvaluationInfoItems.Add(addonEvaluationInfo);
                AddonEvaluationStatus evaluationStatus = CreateAddonEvaluationStatus(productKey, addonEvaluationInfo.RemainingDays);
                addonEvaluationStatuses.Add(evaluationStatus);
                // Without a successful load the new record stays in memory only, but the event is
                // still raised.
                if (isEvaluationInfoLoaded)
                {
                    SaveEvaluationInfo(evaluationInfoCollection);
                }
                RaiseAddonEvaluationStatusChanged(evaluationStatus);
            }
        }

        private void RaiseAddonEvaluationStatusChanged(params IAddonEvaluationStatus[] a)
        {
            // The field is read once; with no subscribers nothing is raised.
            addonEvaluationStatusChanged?.Invoke(this, new AddonEvaluationStatusChangedEventArgs(a));
        }

        private void SaveEvaluationInfo(AddonEvaluationInfoCollection a)
        {
            evaluationInfoRepository.SaveEvaluationInfo(a);
        }

        private void UpdateEvaluationStatuses(bool a, AddonEvaluationInfoCollection e, DateTime f)
        {
            // Cleared and rebuilt, so addons whose records are gone lose their status.
            addonEvaluationStatuses.Clear();
            foreach (AddonEvaluationInfo addOnEvaluationInfoItem in e.AddOnEvaluationInfoItems)
            {
                AddonEvaluationInfo current = addOnEvaluationInfoItem;
                logger.Info($"Evaluation info for addon with GUID: {current.ProductGuid}");
                // When a backward clock change is detected, the record's days are set to 0 and it
                // gets TimeChange. The continue skips the LastStartedDate update at the end of the
                // loop.
                isSystemDateTimeChangedBack = evaluationStatusCalculator.CheckIsSystemDateTimeChangedBack(current);
                if (isSystemDateTimeChangedBack)
                {
                    logger.Warn("System time change to the past was detected!");
                    current.RemainingDays = 0;
                    addonEvaluationStatuses.Add(new AddonEvaluationStatus(current.ProductGuid, EvaluationStatus.TimeChange, 0));
                    continue;
                }
                current = addOnEvaluationInfoItem;
                IProductLicensingStatus productLicensingStatus = addonLicensingManagerLazy.Value.GetAddonLicensingStatus(current.ProductGuid);
                // The status built next reads current.RemainingDays after this call, which gets
                // the loaded flag and whether the addon is unlicensed.
                evaluationStatusCalculator.CheckEvaluationStatusForEvaluationMode(a, !productLicensingStatus.IsProductLicensed, current);
                AddonEvaluationStatus item = CreateAddonEvaluationStatus(current.ProductGuid, current.RemainingDays);
                logger.Info($"status for product with GUID {addOnEvaluationInfoItem.ProductGuid} is {item.EvaluationStatus}");
                addonEvaluationStatuses.Add(item);
                // Stamped after the status is computed, so this pass's check compares against the
                // previous stamp.
                addOnEvaluationInfoItem.LastStartedDate = f;
            }
        }

        private bool TryLoadEvaluationInfo(out AddonEvaluationInfoCollection evaluationInfo)
        {
            try
            {
                // Only EvaluationInfoIoException is handled; any other exception propagates to the
                // caller while the file lock is held.
                evaluationInfo = evaluationInfoRepository.LoadEvaluationInfo();
                return true;
            }
            catch (EvaluationInfoIoException ex)
            {
                logger.Warn("Couldn't read evaluation info. Creating new one.", ex);
                evaluationInfo = new AddonEvaluationInfoCollection();
                return false;
            }
        }
	}
}
