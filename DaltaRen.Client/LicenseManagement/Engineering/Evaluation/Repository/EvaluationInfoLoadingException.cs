/*
 * Exception that carries an EvaluationInfoLoadingError code for a failed evaluation-info load. It
 * derives from EvaluationInfoIoException, so a handler for that base type also catches it unless a
 * more specific catch comes first.
 */
using System;

namespace DaltaRen.Client.LicenseManagement.Engineering.Evaluation.Repository
{
    internal class EvaluationInfoLoadingException : EvaluationInfoIoException
    {
        private readonly EvaluationInfoLoadingError _loadingError;

        public EvaluationInfoLoadingException(EvaluationInfoLoadingError loadingError)
        {
            // The code is set in every constructor, and only the message and inner exception
            // differ between them.
            _loadingError = loadingError;
        }

        public EvaluationInfoLoadingException(EvaluationInfoLoadingError loadingError, string message) : base(message)
        {
            _loadingError = loadingError;
        }
            
        public EvaluationInfoLoadingException(EvaluationInfoLoadingError loadingError, string message, Exception inner) : base(message, inner)
        {
            _loadingError = loadingError;
        }

        /// <summary>
        /// ProductEvaluationManager casts this value to DrmFileLoadingError when recording the
        /// failure.
        /// </summary>
        public EvaluationInfoLoadingError LoadingError => _loadingError;
    }
}
