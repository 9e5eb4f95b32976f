/*
 * Reacts to licenses about to be added to the repository. If one of them is an engineering
 * evaluation extension license, it extends the product and addon evaluation periods and binds that
 * license itself. InitializeAsync subscribes to the repository's AddingLicenses event, so nothing
 * is handled before it runs. While the license requirement is in expiration-date mode, the handler
 * leaves every batch untouched.
 */
using System.Threading.Tasks;
using DaltaRen.Client.Bootstrapping;
using DaltaRen.Client.Contract.Engineering;
using DaltaRen.Client.Contract.Integration;
using DaltaRen.Client.Contract.LicenseManagement;
using DaltaRen.Client.ContractModels;
using DaltaRen.Client.LicenseManagement.Repository;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure.License;
using System.ComponentModel.Composition;
using System.Linq;

namespace DaltaRen.Client.LicenseManagement.Engineering.Evaluation;

[Export(typeof(IInitializable)), PartCreationPolicy(CreationPolicy.Shared)]
class EvaluationExtensionLicenseHandler : IInitializable
{
    private readonly ILicenseRepositoryExtended _licenseRepository;
    private readonly IAddonEvaluationManager _addonEvaluationManager;
    private readonly IProductEvaluationManager _productEvaluationManager;
    private readonly IEngineeringLicenseBinder _engineeringLicenseBinder;
    private readonly IProductLicenseRequirement _productLicenseRequirement;
    private readonly ILicenseHelper _licenseHelper;
    private readonly ILogger _logger;

    [ImportingConstructor]
    public EvaluationExtensionLicenseHandler(
        ILicenseRepositoryExtended licenseRepository,
        IAddonEvaluationManager addonEvaluationManager,
        IProductEvaluationManager productEvaluationManager,
        IEngineeringLicenseBinder engineeringLicenseBinder,
        IProductLicenseRequirement productLicenseRequirement,
        ILicenseHelper licenseHelper,
        ILoggerFactory loggerFactory)
    {
        _licenseRepository = licenseRepository;
        _addonEvaluationManager = addonEvaluationManager;
        _productEvaluationManager = productEvaluationManager;
        _engineeringLicenseBinder = engineeringLicenseBinder;
        _productLicenseRequirement = productLicenseRequirement;
        _licenseHelper = licenseHelper;
        _logger = loggerFactory.GetLogger(typeof(EvaluationExtensionLicenseHandler));
    }

    public int Priority => 0;

    public Task InitializeAsync()
    {
        _licenseRepository.AddingLicenses += LicenseRepository_AddingLicenses;
        return Task.CompletedTask;
    }

    private async Task LicenseRepository_AddingLicenses(object sender, AddingLicenseEventArgs e)
    {
        // This check comes before the search, so in expiration-date mode even an extension license
        // goes through the repository's normal adding path.
        if (_productLicenseRequirement.IsExpirationDateMode)
        {
            _logger.Debug("Engineering license is expired. Skip handling for evaluation extension.");
            return;
        }

        // Only the first matching license in the batch is handled; any further extension licenses
        // in the same batch are left unmarked.
        var license = e.Licenses.FirstOrDefault(IsEvaluationExtensionEngineeringLicense);

        // A batch without an extension license, including an empty one, changes nothing.
        if (license is null)
        {
            return;
        }

        // The three calls are awaited in sequence. If one throws, the later ones are skipped and
        // PreventAdding stays false.
        await _productEvaluationManager.ExtendEvaluationPeriodAsync().ConfigureAwait(false);
        await _addonEvaluationManager.ExtendEvaluationPeriodAsync().ConfigureAwait(false);
        await _engineeringLicenseBinder.BindLicensesAsync(new[] { license.License }, false).ConfigureAwait(false);

        license.PreventAdding = true; //prevent that repository adds license, engineering license binder already does it.
    }

    /// <summary>
    /// A license counts as an extension by its article number alone, as judged by the license
    /// helper.
    /// </summary>
    private bool IsEvaluationExtensionEngineeringLicense(AddingLicense adding)
        => _licenseHelper.IsEvaluationExtensionEngineeringLicense(adding.License.ArticleNumber);
}
