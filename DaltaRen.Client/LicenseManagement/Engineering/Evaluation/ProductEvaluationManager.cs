/*
 * Tracks the product's current evaluation status and tells subscribers when it changes. Each
 * evaluation pass runs under the product evaluation file lock and loads the stored info. It then
 * picks one outcome in this order: system clock moved back, expiration-date mode, no short article
 * number, or normal mode with the licensing status. Every outcome goes through
 * RaiseEvaluationManagerChanged, which stores the new status and raises EvaluationStatusChanged
 * only when the status or remaining days differ. Passes started by InitializeAsync or
 * UpdateRemainingEvaluationPeriodAsync may write the remaining days back with the current date,
 * while passes started by the repository's update notification never write.
 * ExtendEvaluationPeriodAsync resets the stored info to 30 days.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using DaltaRen.Client.AccessControl;
using DaltaRen.Client.Bootstrapping;
using DaltaRen.Client.Contract.Engineering;
using DaltaRen.Client.Contract.Integration;
using DaltaRen.Client.Cryptography;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.IO;
using DaltaRen.Client.IO.FileWatching;
using DaltaRen.Client.LicenseManagement.Engineering.Evaluation.Repository;
using DaltaRen.Client.PersistenceModels;
using DaltaRen.Shared.Infrastructure.Utilities.Event;
using DaltaRen.Contract.Logging;

namespace DaltaRen.Client.LicenseManagement.Engineering.Evaluation
{
    /// <summary>
    /// MEF exports one shared instance under both contracts, so importers of
    /// IProductEvaluationManager and IInitializable see the same object and the same status.
    /// </summary>
    [Export(typeof(IProductEvaluationManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IInitializable))]
    internal class ProductEvaluationManager : IProductEvaluationManager, IInitializable
    {
        /// <summary>
        /// Backing delegate for EvaluationStatusChanged; the public accessors below change it
        /// atomically, and RaiseEvaluationManagerChanged invokes it.
        /// </summary>
        private event EventHandler EvaluationManagerChanged;

        private readonly IEvaluationStatusCalculator _evaluationStatusCalculator;
        private readonly IEvaluationRepositoryAccessor<EngineeringSoftwareEvaluationInfo> _evaluationRepositoryAccessor;
        private readonly IDrmFileLoadingErrorsTracker _loadingErrorTracker;
        /// <summary>
        /// Lazy, so the licensing manager is only resolved when HandleNormalMode first reads the
        /// licensing status.
        /// </summary>
        private readonly Lazy<IProductLicensingManager> _licensingManager;
        private readonly IProductLicenseRequirement _productLicenseRequirement;
        private readonly ILogger _logger;
        private readonly IDrmFileLocker _fileLocker;

        /// <summary>
        /// Last status accepted by RaiseEvaluationManagerChanged; it stays null until the first
        /// pass raises a status, and CurrentProductEvaluationStatus returns it as is.
        /// </summary>
        private IProductEvaluationStatus _currentProductEvaluationStatus;

        [ImportingConstructor]
        public ProductEvaluationManager(
            IProductLicenseRequirement productLicenseRequirement,
            IEvaluationStatusCalculator evaluationStatusCalculator,
            IEvaluationRepositoryAccessor<EngineeringSoftwareEvaluationInfo> evaluationRepositoryAccessor,
            IDrmPathProvider pathProvider,
            IDrmFileLoadingErrorsTracker loadingErrorTracker,
            Lazy<IProductLicensingManager> licensingManager,
            ILoggerFactory loggerFactory,
            IDrmFileLocker fileLocker)
        {
            _productLicenseRequirement = productLicenseRequirement;
            _evaluationStatusCalculator = evaluationStatusCalculator;
            _loadingErrorTracker = loadingErrorTracker;
            _licensingManager = licensingManager;
            _fileLocker = fileLocker;
            _evaluationRepositoryAccessor = evaluationRepositoryAccessor;

            // A repository update triggers a pass with false, which recomputes and raises the
            // status but never saves; _logger is read when the handler runs, not when it is
            // attached.
            _evaluationRepositoryAccessor.EvaluationRepositoryUpdated += async (_, __) =>
            {
                _logger.Debug("Evaluation manager reacts on updated evaluation file.");
                await InitializeCoreAsync(false);
            };

            _logger = loggerFactory.GetLogger(typeof(ProductEvaluationManager));
        }

        public Task InitializeAsync()
        {
            if (_productLicenseRequirement.IsExpirationDateMode)
            {
                var expirationDate = _productLicenseRequirement.ExpirationDate;
                _logger.InfoFormat("Check evaluation status for license expiration mode. Expiration date is {0}", expirationDate.ToString("u"));
            }

            // True lets the pass write the refreshed remaining days and start date back to the
            // file.
            return InitializeCoreAsync(true);
        }

        public async Task ExtendEvaluationPeriodAsync()
        {
            // The lock covers both the load and the save, so no other pass can run between them.
            using (await _fileLocker.LockProductEvaluationFileAsync().ConfigureAwait(false))
            {
                // The loaded info is used only for its Credential; on a failed load the freshly
                // constructed info supplies it.
                LoadFromPersistance(out var evaluationInfo);

                // Resets the stored remaining days to 30, with the calculator's current time as
                // the last start date and the credential kept.
                UpdatePersistenceModel(30, _evaluationStatusCalculator.GetCurrentDateTime(), evaluationInfo.Credential);

                // Raises Evaluation with 30 days; if that equals the current status, no event
                // fires.
                RaiseEvaluationManagerChanged(new ProductEvaluationStatus(EvaluationStatus.Evaluation, 30));
            }
        }

        /// <summary>
        /// Update the remaining evaluation period based the last start timestamp to the current system timestamp.
        /// </summary>
        public Task UpdateRemainingEvaluationPeriodAsync()
        {
            return InitializeCoreAsync(true);
        }

        public event EventHandler EvaluationStatusChanged
        {
            add
            {
                EventHandler handler = EvaluationManagerChanged;
                EventHandler assumedValue;
                // Compare-and-swap loop: the combined delegate is stored only if the field still
                // holds the snapshot. If another thread changed the field, the loop retries with
                // that newer value.
                do
                {
                    assumedValue = handler;
                    EventHandler newDelegate = (EventHandler) Delegate.Combine(assumedValue, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref EvaluationManagerChanged, newDelegate, assumedValue);
                } while (handler != assumedValue);
            }
            remove
            {
                EventHandler handler = EvaluationManagerChanged;
                EventHandler assumedValue;
                do
                {
                    assumedValue = handler;
                    EventHandler newDelegate = (EventHandler) Delegate.Remove(assumedValue, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref EvaluationManagerChanged, newDelegate, assumedValue);
                } while (handler != assumedValue);
            }
        }

        public IProductEvaluationStatus CurrentProductEvaluationStatus => _currentProductEvaluationStatus;

        public int Priority => 0;

        private void RaiseEvaluationManagerChanged(IProductEvaluationStatus productEvaluationStatus)
        {
            // Example: current (Evaluation, 12) and new (Evaluation, 12) return here with no log
            // or event; a new (Evaluation, 11) is stored and raised.
            if (AreEqual(_currentProductEvaluationStatus, productEvaluationStatus))
            {
                return;
            }

            _currentProductEvaluationStatus = productEvaluationStatus;

            _logger.InfoFormat("Evaluation status changed to {0} with {1} remaining days.", CurrentProductEvaluationStatus.EvaluationStatus, CurrentProductEvaluationStatus.RemainingDays);
            EventHelper.RaiseEvent(this, EvaluationManagerChanged, null);
        }

        private static bool AreEqual(IProductEvaluationStatus lhs, IProductEvaluationStatus rhs)
        {
            // Two nulls count as equal, so raising a null status on a null current one does
            // nothing.
            if (ReferenceEquals(lhs, rhs))
            {
                return true;
            }
            if (lhs is null || rhs is null)
            {
                return false;
            }
            return lhs.EvaluationStatus == rhs.EvaluationStatus && lhs.RemainingDays == rhs.RemainingDays;
        }

        private async Task InitializeCoreAsync(bool alsoWriteData)
        {
            using (await _fileLocker.LockProductEvaluationFileAsync().ConfigureAwait(false))
            {
                _logger.Debug("Re-initialize the evaluation manager.");

                // On failure persistenceModel is a newly constructed info rather than null, so the
                // checks below always get an instance.
                var hasLoaded = LoadFromPersistance(out var persistenceModel);
                _logger.DebugFormat("Load evaluation data successfully: {0}", hasLoaded);

                // Check if system date time was changed back after evaluation start.
                if (_evaluationStatusCalculator.CheckIsSystemDateTimeChangedBack(persistenceModel))
                {
                    _logger.Warn("System date time was changed back after evaluation start.");
                    // This check comes before every mode, and it returns without writing anything.
                    RaiseEvaluationManagerChanged(new ProductEvaluationStatus(EvaluationStatus.SystemDateTimeChangedBack));
                    return;
                }

                // Expiration-date mode is tested before the article number, so it wins when both
                // conditions hold.
                if (_productLicenseRequirement.IsExpirationDateMode)
                {
                    HandleLicensedEvaluationMode(hasLoaded, persistenceModel, alsoWriteData);
                    return;
                }

                // A null or empty short article number selects unlicensed evaluation, which never
                // writes the file.
                if (string.IsNullOrEmpty(_productLicenseRequirement.ShortArticleNumber))
                {
                    HandleUnlicensedEvaluationMode(hasLoaded, persistenceModel);
                    return;
                }

                HandleNormalMode(hasLoaded, persistenceModel, alsoWriteData);
            }
        }

        private void HandleUnlicensedEvaluationMode(bool hasLoaded, EngineeringSoftwareEvaluationInfo engineeringSoftwareEvaluationInfo)
        {
            _logger.Debug("HandleUnlicensedEvaluationMode.");
            // After a failed load the status carries 0 remaining days, the constructor's default.
            RaiseEvaluationManagerChanged(hasLoaded
                ? new ProductEvaluationStatus(EvaluationStatus.Evaluation, engineeringSoftwareEvaluationInfo.RemainingDays)
                : new ProductEvaluationStatus(EvaluationStatus.Evaluation));
        }

        private void HandleNormalMode(bool hasLoaded, EngineeringSoftwareEvaluationInfo engineeringSoftwareEvaluationInfo, bool alsoWriteData)
        {
            _logger.Debug("HandleNormalMode.");
            var isLicensed = _licensingManager.Value.CurrentProductLicensingStatus.IsProductLicensed;
            // The second argument is the negated licensing flag, read from the licensing manager
            // just above.
            var status = _evaluationStatusCalculator.CheckEvaluationStatusForEvaluationMode(hasLoaded, !isLicensed, engineeringSoftwareEvaluationInfo);
            RaiseEvaluationManagerChanged(status);

            // The status is raised even after a failed load, but the return skips the save, so
            // default values never overwrite the file.
            if (!hasLoaded)
            {
                return;
            }

            if (!alsoWriteData)
            {
                return;
            }

            // Saves the same remaining days with the calculator's current time as the new last
            // start date, keeping the credential.
            UpdatePersistenceModel(
                engineeringSoftwareEvaluationInfo.RemainingDays,
                _evaluationStatusCalculator.GetCurrentDateTime(),
                engineeringSoftwareEvaluationInfo.Credential);
        }

        /// <summary>
        /// Compares with DateTime.Now directly, not with the calculator's GetCurrentDateTime.
        /// </summary>
        private bool IsNotExpired => _productLicenseRequirement.ExpirationDate > DateTime.Now;

        private void HandleLicensedEvaluationMode(bool hasLoaded, EngineeringSoftwareEvaluationInfo engineeringSoftwareEvaluationInfo, bool alsoWriteData)
        {
            // A failed load gives Expired whatever the expiration date is, and nothing is written.
            if (!hasLoaded)
            {
                // Handle no evaluation info or invalid input exception

                _logger.Debug("File is empty or invalid, start evaluation period.");
                RaiseEvaluationManagerChanged(new ProductEvaluationStatus(EvaluationStatus.Expired));
                return;
            }

            // Strict comparison: an expiration date later than now gives Normal, while an equal or
            // earlier date gives Expired, both with 0 remaining days.
            var status = IsNotExpired ? EvaluationStatus.Normal : EvaluationStatus.Expired ;
            _logger.DebugFormat("Set evaluation status for license expiration mode: {0}", status);

            RaiseEvaluationManagerChanged(new ProductEvaluationStatus(status));

            if (alsoWriteData)
            {
                // The stored days pass through the calculator's GetMaximumRemainingDays before
                // being saved.
                UpdatePersistenceModel(
                    _evaluationStatusCalculator.GetMaximumRemainingDays(engineeringSoftwareEvaluationInfo.RemainingDays),
                    _evaluationStatusCalculator.GetCurrentDateTime(),
                    engineeringSoftwareEvaluationInfo.Credential);
            }
        }

        private void UpdatePersistenceModel(int remainingDays, DateTime evaluationDate, Guid credentialId)
        {
            // A new object is built from just these three values and handed to the repository to
            // save.
            var engineeringSoftwareEvaluationInfo = new EngineeringSoftwareEvaluationInfo
            {
                RemainingDays = remainingDays,
                LastStartedDate = evaluationDate,
                Credential = credentialId
            };

            _evaluationRepositoryAccessor.SaveEvaluationInfo(engineeringSoftwareEvaluationInfo);
        }

        /// <summary>
        /// Returns true only when the repository load succeeds. For either caught exception the out
        /// value is a new info and the error is recorded under EvaluationFile. Other exception
        /// types reach the caller.
        /// </summary>
        private bool LoadFromPersistance(out EngineeringSoftwareEvaluationInfo engineeringSoftwareEvaluationInfo)
        {
            try
            {
                engineeringSoftwareEvaluationInfo = _evaluationRepositoryAccessor.LoadEvaluationInfo();
            }
            catch (EvaluationInfoLoadingException loadEx)
            {
                // This catch must stay before the EvaluationInfoIoException one because the
                // loading exception derives from it; in the reverse order the code does not
                // compile.
                engineeringSoftwareEvaluationInfo = new EngineeringSoftwareEvaluationInfo();
                // The repository's error code is converted to DrmFileLoadingError by its
                // underlying enum value.
                _loadingErrorTracker.AddError(DrmFileType.EvaluationFile, (DrmFileLoadingError)loadEx.LoadingError);
                return false;
            }
            catch (EvaluationInfoIoException)
            {
                engineeringSoftwareEvaluationInfo = new EngineeringSoftwareEvaluationInfo();
                // Any other IO failure is recorded as CannotUpdateEvaluationFile.
                _loadingErrorTracker.AddError(DrmFileType.EvaluationFile, DrmFileLoadingError.CannotUpdateEvaluationFile);
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Mutable holder of a status and a day count; AreEqual compares instances by these two values,
    /// not by reference.
    /// </summary>
    class ProductEvaluationStatus : IProductEvaluationStatus
    {
        private EvaluationStatus _evaluationStatus;
        private int _remainingDays;

        /// <summary>
        /// Remaining days default to 0 for statuses that carry no count.
        /// </summary>
        public ProductEvaluationStatus(EvaluationStatus evaluationStatus, int remainingDays = 0)
        {
            EvaluationStatus = evaluationStatus;
            RemainingDays = remainingDays;
        }

        public EvaluationStatus EvaluationStatus
        {
            get => _evaluationStatus;
            set => _evaluationStatus = value;
        }

        public int RemainingDays
        {
            get => _remainingDays;
            set => _remainingDays = value;
        }
    }
}
