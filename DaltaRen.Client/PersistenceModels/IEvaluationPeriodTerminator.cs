/*
 * Lets a persisted model end its evaluation period on demand.
 */
namespace DaltaRen.Client.PersistenceModels
{
    public interface IEvaluationPeriodTerminator
    {
        void TerminateEvaluationPeriod();
    }
}
