/*
 * Tracks whether a product, identified by an article-number prefix, is licensed on this machine,
 * and raises ProductLicensingStatusChanged whenever the status object is replaced. InitializeAsync
 * stores the prefix. An empty prefix yields NoLicenseRequiredStatus and nothing is subscribed;
 * otherwise the handler subscribes to repository, synchronizer and reentry events and computes the
 * status. A full recompute holds the license-file lock, prefers a license whose hardware id
 * matches this machine, and otherwise binds the first unbound matching license. Add and delete
 * events adjust the status from the current one instead of recomputing it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DaltaRen.Client.Contract;
using DaltaRen.Client.Contract.Engineering;
using DaltaRen.Client.Contract.Engineering.SystemInteraction;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.ContractModels;
using DaltaRen.Client.FileLock;
using DaltaRen.Client.LicenseManagement.DrmServiceCommunication;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Client.LicenseManagement.Engineering.Licensing.ProductLicensingStatus;
using DaltaRen.Client.Threading;
using DaltaRen.Client.Threading.FileSystem;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;
using LicenseStatus = DaltaRen.Client.Contract.LicenseManagement.LicenseStatus;

namespace DaltaRen.Client.LicenseManagement.Engineering.Licensing;

internal class ProductLicensingHandler : IProductLicensingHandler
{
    private readonly ILicenseRepositoryExtended _licenseRepository;
    private readonly IHardwareInfoDetector _hardwareInfoDetector;
    private readonly ILicenseFormatter _licenseFormatter;
    private readonly IEngineeringLicenseBinder _engineeringLicenseBinder;
    private readonly IReenterEngineeringLicenseHandler _reenterEngineeringLicenseHandler;
    private readonly IDrmFileLocker _drmFileLocker;
    private readonly ILicenseStatusSynchronizer _licenseStatusSynchronizer;
    private readonly ILogger _logger;

    /// <summary>
    /// Set by InitializeAsync and used as the StartsWith prefix in IsMatchingProductLicense and as
    /// the product argument of every NotLicensedStatus and LicensedStatus built here.
    /// </summary>
    private string _productArticleNumberPrefix;
    /// <summary>
    /// Null until the first status is set, then replaced as a whole rather than modified.
    /// </summary>
    private IProductLicensingStatus _currentProductLicensingStatus;

    public ProductLicensingHandler(
        ILicenseRepositoryExtended licenseRepository,
        IHardwareInfoDetector hardwareInfoDetector,
        ILicenseFormatter licenseFormatter,
        IEngineeringLicenseBinder engineeringLicenseBinder,
        IReenterEngineeringLicenseHandler reenterEngineeringLicenseHandler,
        IDrmFileLocker drmFileLocker,
        ILoggerFactory loggerFactory,
        ILicenseStatusSynchronizer licenseStatusSynchronizer)
    {
        _licenseRepository = licenseRepository;
        _hardwareInfoDetector = hardwareInfoDetector;
        _licenseFormatter = licenseFormatter;
        _engineeringLicenseBinder = engineeringLicenseBinder;
        _reenterEngineeringLicenseHandler = reenterEngineeringLicenseHandler;
        _drmFileLocker = drmFileLocker;
        _licenseStatusSynchronizer = licenseStatusSynchronizer;
        _logger = loggerFactory.GetLogger(typeof(ProductLicensingHandler));
    }

    public event EventHandler ProductLicensingStatusChanged;

    public IProductLicensingStatus CurrentProductLicensingStatus
    {
        get { return _currentProductLicensingStatus; }
    }

    /// <summary>
    /// The comparison is by reference, so a newly constructed status raises the event even when it
    /// describes the same license as before. Only passing the exact current instance is silent.
    /// </summary>
    private void SetProductLicensingStatus(IProductLicensingStatus productLicensingStatus)
    {
        if (ReferenceEquals(productLicensingStatus, _currentProductLicensingStatus))
        {
            return;
        }

        _currentProductLicensingStatus = productLicensingStatus;

        ProductLicensingStatusChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task InitializeAsync(string productArticleNumberPrefix)
    {
        _logger.Debug("Method (re)initialize started.");

        _productArticleNumberPrefix = productArticleNumberPrefix;

        // With a null or empty prefix no events are subscribed, so later repository changes never
        // move the status away from NoLicenseRequiredStatus.
        if (string.IsNullOrEmpty(_productArticleNumberPrefix))
        {
            _logger.Info("This library is not product-specific");
            SetProductLicensingStatus(new NoLicenseRequiredStatus());
            return;
        }

        SubscribeToEvents();

        await UpdateLicenseStatusAsync().ConfigureAwait(false);

        _logger.Debug("Method (re)initialize ended");
    }

    private bool IsMatchingProductLicense(ILicense license)
    {
        // Licenses that are uploading, pending upload or invalid never count for the product,
        // whatever their article number.
        if (license.Status == LicenseStatus.Uploading ||
            license.Status == LicenseStatus.PendingUpload ||
            license.Status == LicenseStatus.Invalid)
        {
            return false;
        }

        // The article number is parsed first, and only the parsed ArticleNumber is compared. For
        // example, prefix "AB" matches a parsed number "AB-100" but not "XAB-100".
        return LicenseArticleMetaData.Parse(license.ArticleNumber).ArticleNumber
            .StartsWith(_productArticleNumberPrefix);
    }

    private void SubscribeToEvents()
    {
        _licenseRepository.AddingLicenses += OnAddingLicenses;
        _licenseRepository.DeletingLicenses += OnDeletingLicenses;
        _licenseRepository.UpdatingRepository += OnUpdatingRepository;
        // The lambda returns the task of the recompute, so whoever raises the event can await it
        // like the other handlers.
        _licenseStatusSynchronizer.LicensesStatusSynchronized += (_, _) =>
        {
            _logger.Debug("License status syncronized event occurred");
            return UpdateLicenseStatusAsync();
        };
        _reenterEngineeringLicenseHandler.EngineeringLicenseReentered += OnEngineeringLicenseReentered;
    }

    private Task OnDeletingLicenses(object sender, LicensesChangedEventArgs e)
    {
        return HandleDeletedLicensesAsync(e);
    }

    private Task OnAddingLicenses(object sender, AddingLicenseEventArgs e)
    {
        _logger.Debug("Adding licenses event received");
        // Each added entry is unwrapped to its License and copied into a list, which
        // HandleAddedLicensesAsync then searches.
        return HandleAddedLicensesAsync(e.Licenses.Select(a => a.License).ToList());
    }

    private Task OnUpdatingRepository(object sender, EventArgs e)
    {
        _logger.Debug("Repository changed event received");
        return UpdateLicenseStatusAsync();
    }

    private async Task UpdateLicenseStatusAsync()
    {
        _logger.Debug("Checking license status");
        try
        {
            using IFileMutexHandle fileLockResult = await _drmFileLocker.LockLicenseFileAsync()
                .ConfigureAwait(false);

            // A license already bound to this hardware wins. An unbound license is bound only when
            // no bound one matches the product.
            ILicense license = FindBoundLicense();
            if (license is null)
            {
                license = await BindUnboundLicenseAsync().ConfigureAwait(false);
            }

            // Still null here means neither a bound nor an unbound matching license exists.
            if (license is null)
            {
                _logger.Debug("No license for this installation found");
                SetProductLicensingStatus(new NotLicensedStatus(_productArticleNumberPrefix));
                return;
            }

            SetProductLicensingStatus(new LicensedStatus(_productArticleNumberPrefix, license));
        }
        catch (LockFileException)
        {
            _logger.Warn("Locking the license file timed out, the license status may have been outdated");
            // no one is around to handle this exception...
        }
    }

    /// <summary>
    /// Wraps the single license in an array for the binder. performBinding is true when an unbound
    /// license is bound automatically and false for a newly added license.
    /// </summary>
    private Task BindLicenseAsync(ILicense foundLicense,
        bool performBinding)
    {
        return _engineeringLicenseBinder.BindLicensesAsync(new[] { foundLicense }, performBinding);
    }

    private Task OnEngineeringLicenseReentered(object sender, EngineeringLicenseReenteredEventArgs e)
    {
        return UpdateLicenseStatusAsync();
    }

    private async Task<ILicense> BindUnboundLicenseAsync()
    {
        _logger.Debug("Checking for unbound licenses");

        // A license counts as unbound when its hardware id is null or empty. The first match in
        // repository order is chosen, so with several candidates only the earliest is bound.
        LicenseModel foundLicense = _licenseRepository.GetAllLicenseModels()
            .FirstOrDefault(IsUnboundProductLicense);

        if (foundLicense is null)
        {
            _logger.Debug("No unbound license found");
            return null;
        }

        // Binding completes before the log and return. If the binder throws, the exception reaches
        // the caller and no status is set.
        await BindLicenseAsync(foundLicense, true).ConfigureAwait(false);

        _logger.InfoFormat("Engineering license {0} ({1}) is now automatically bound to this system",
            _licenseFormatter.GetMaskedLicenseKeyWithSerialNumber(foundLicense.LicenseKey, foundLicense.SerialNumber),
            foundLicense.CustomerName);

        _logger.Debug("Unbound license check completed");
        return foundLicense;
    }

    private ILicense FindBoundLicense()
    {
        // Every license for this hardware is logged, including those skipped afterwards as not
        // matching the product.
        foreach (var license in GetLicensesForThisHardware())
        {
            _logger.DebugFormat(
                "Found engineering license with masked id '{0}', customer '{1}' and hardware id '{2}' on this system",
                _licenseFormatter.GetMaskedLicenseKeyWithSerialNumber(license.LicenseKey, license.SerialNumber),
                license.CustomerName,
                license.HardwareId);
            if (!IsMatchingProductLicense(license))
            {
                continue;
            }

            _logger.Debug("Engineering license found");
            return license;
        }

        return null;
    }

    /// <summary>
    /// This is a lazy iterator. The hardware id is read and the repository enumerated only when the
    /// caller enumerates, and FindBoundLicense stops at the first match.
    /// </summary>
    private System.Collections.Generic.IEnumerable<ILicense> GetLicensesForThisHardware()
    {
        string hardwareId = _hardwareInfoDetector.HardwareId;

        _logger.DebugFormat("Looking for engineering licenses for hardware with id '{0}'", hardwareId);

        foreach (LicenseModel license in _licenseRepository.GetAllLicenseModels())
        {
            // string.Equals compares ordinally and case-sensitively, so hardware ids must match
            // exactly.
            if (!string.Equals(license.HardwareId, hardwareId))
            {
                continue;
            }

            yield return license;
        }
    }

    private async Task HandleDeletedLicensesAsync(LicensesChangedEventArgs eventArgs)
    {
        // Acts only when the product is licensed and one of the deleted licenses has the bound
        // license's key. It then tries only unbound licenses, not other licenses already bound to
        // this hardware.
        if (CurrentProductLicensingStatus.IsProductLicensed)
        {
            if (eventArgs.AffectedLicenses.Any(a =>
                    a.IsTheSameLicense(CurrentProductLicensingStatus.BoundLicense.LicenseKey)))
            {
                ILicense license = await BindUnboundLicenseAsync().ConfigureAwait(false);

                // No replacement found means the product drops to NotLicensedStatus.
                if (license is null)
                {
                    SetProductLicensingStatus(new NotLicensedStatus(_productArticleNumberPrefix));
                }
                else
                {
                    SetProductLicensingStatus(new LicensedStatus(_productArticleNumberPrefix, license));
                }
            }
        }
    }

    private async Task HandleAddedLicensesAsync(System.Collections.Generic.IReadOnlyCollection<ILicense> addedLicenses)
    {
        // A license from the added batch is used only while nothing is bound; the first matching
        // one in the order received is chosen.
        if (CurrentProductLicensingStatus.BoundLicense is null)
        {
            ILicense foundLicense = addedLicenses.FirstOrDefault(IsMatchingProductLicense);
            if (foundLicense is not null)
            {
                string maskedLicense = _licenseFormatter.GetMaskedLicenseKeyWithSerialNumber(foundLicense.LicenseKey,
                    foundLicense.SerialNumber);

                _logger.InfoFormat("Found new license to enfore: {0}", maskedLicense);

                // The binder is called with performBinding false, and the status is then set to
                // the added license as it is.
                await BindLicenseAsync(foundLicense, false).ConfigureAwait(true);

                SetProductLicensingStatus(new LicensedStatus(_productArticleNumberPrefix, foundLicense));
            }
        }
    }

    private bool IsUnboundProductLicense(LicenseModel license)
    {
        // The hardware id is checked first, so the article number is parsed only for licenses that
        // are not bound.
        return string.IsNullOrEmpty(license.HardwareId)
               && IsMatchingProductLicense(license);
    }
}
