/*
 * Loads and saves one kind of evaluation info, limited to types that carry an evaluation
 * credential, and exposes an asynchronous repository-updated event.
 */
using DaltaRen.Client.PersistenceModels;
using DaltaRen.Shared.Infrastructure.Utilities.Event;

namespace DaltaRen.Client.LicenseManagement.Engineering.Evaluation.Repository
{
    internal interface IEvaluationRepositoryAccessor<TEvaluationInfo>
        where TEvaluationInfo : IEvaluationCredential
    {
        event AsyncEventHandler EvaluationRepositoryUpdated;

        TEvaluationInfo LoadEvaluationInfo();
        void SaveEvaluationInfo(TEvaluationInfo evaluationInfo);
    }
}
