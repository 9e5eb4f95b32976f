namespace DaltaRen.Client.Contract.Engineering
{
    /// <summary>
    /// Provides the evaluation status of the product.
    /// </summary>
    public interface IProductEvaluationStatus
    {
        /// <summary>
        /// Gets the evaluation status.
        /// </summary>
        EvaluationStatus EvaluationStatus { get; }

        /// <summary>
        /// Gets the remaining days.
        /// </summary>
        int RemainingDays { get; }
    }
}
