/*
 * Exposes the current product evaluation status with a change event, and extends or updates the
 * remaining evaluation period asynchronously.
 */
using DaltaRen.Client.Contract.Engineering;
using System;
using System.Threading.Tasks;

namespace DaltaRen.Client.LicenseManagement.Engineering.Evaluation
{
    internal interface IProductEvaluationManager
    {
        event EventHandler EvaluationStatusChanged;

        IProductEvaluationStatus CurrentProductEvaluationStatus { get; }

        Task ExtendEvaluationPeriodAsync();

        Task UpdateRemainingEvaluationPeriodAsync();
    }
}
