/*
 * Tracks evaluation status per add-on by id, starts an add-on evaluation and extends the
 * evaluation period. It raises an event with event args when an add-on's status changes.
 */
using DaltaRen.Client.Contract.Engineering;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DaltaRen.Client.LicenseManagement.Engineering.Evaluation
{
    internal interface IAddonEvaluationManager
    {
        event EventHandler<AddonEvaluationStatusChangedEventArgs> AddonEvaluationStatusChanged;

        IReadOnlyCollection<IAddonEvaluationStatus> AddonEvaluationStatusCollection { get; }

        Task StartEvaluationAsync(Guid addonId);

        IAddonEvaluationStatus GetAddOnEvaluationStatus(Guid addonId);

        Task ExtendEvaluationPeriodAsync();
    }
}
