/*
 * Reasons loading evaluation info can fail; None is zero, so an unset value reads as no error.
 */
namespace DaltaRen.Client.LicenseManagement.Engineering.Evaluation.Repository
{
    public enum EvaluationInfoLoadingError
    {
        None = 0,
        EvaluationFileNotExist = 5,
        CannotDecryptEvaluationFile = 6,
        CannotDeserializeEvaluationFile = 7,
    }
}
