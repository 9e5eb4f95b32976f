using System;

namespace DaltaRen.Client.LicenseManagement.Engineering.Evaluation.Repository
{
    /// <summary>
    /// Thrown if an evaluation repository file cannot be read or written.
    /// </summary>
    internal class EvaluationInfoIoException : Exception
    {
        public EvaluationInfoIoException()
        {
        }

        public EvaluationInfoIoException(string message) : base(message)
        {
        }

        public EvaluationInfoIoException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    internal class EvaluationInfoWritingException : EvaluationInfoIoException
    {
        public EvaluationInfoWritingException(Exception inner) : base("The evaluation information could not be written.", inner)
        {
        }
    }
}
