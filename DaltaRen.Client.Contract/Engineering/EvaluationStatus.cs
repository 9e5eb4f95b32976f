namespace DaltaRen.Client.Contract.Engineering
{
    /// <summary>
    /// The evaluation status of a product.
    /// </summary>
    public enum EvaluationStatus
    {
        /// <summary>
        /// The status is unknown.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// The evaluation mode is valid.
        /// </summary>
        EvaluationModeValid = 1,

        /// <summary>
        /// The evaluation mode has expired.
        /// </summary>
        EvaluationModeExpired = 2,

        /// <summary>
        /// The expiration date mode is valid.
        /// </summary>
        ExpirationDateModeValid = 3,

        /// <summary>
        /// The expiration date mode has expired.
        /// </summary>
        ExpirationDateModeExpired = 4,

        /// <summary>
        /// The system date time has been changed back.
        /// </summary>
        SystemDateTimeChangedBack = 5,

        Evaluation = EvaluationModeValid,
        EvaluationRunning = EvaluationModeValid,
        InEvaluation = EvaluationModeValid,
        EvaluationExpired = EvaluationModeExpired,
        Normal = ExpirationDateModeValid,
        Expired = ExpirationDateModeExpired,
        TimeChange = SystemDateTimeChangedBack,
        Complete = Unknown
    }
}
