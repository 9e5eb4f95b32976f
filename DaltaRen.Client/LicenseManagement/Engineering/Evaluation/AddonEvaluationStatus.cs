using DaltaRen.Client.Contract.Engineering;
using System;

namespace DaltaRen.Client.LicenseManagement.Engineering.Evaluation;

/// <summary>
/// Provides status information regarding the evaluation period of an Addon.
/// </summary>
class AddonEvaluationStatus : ProductEvaluationStatus, IAddonEvaluationStatus
{
    private readonly Guid _addonKey;
    public AddonEvaluationStatus(Guid addonKey, EvaluationStatus status, int remainingDays = 0) : base(status, remainingDays)
    {
        _addonKey = addonKey;
    }

    /// <summary>
    /// Returns the addon key given to the constructor, so an addon status reports its addon here.
    /// </summary>
    public Guid ProductKey => _addonKey;
}
