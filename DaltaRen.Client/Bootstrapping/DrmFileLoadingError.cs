/*
 * Lists loading outcomes: None, then matching failure codes for the license file and the
 * evaluation file. These cover a missing file, decryption, deserialization and an invalid
 * credential, and only the evaluation file also has an update failure.
 */
namespace DaltaRen.Client.Bootstrapping
{
    public enum DrmFileLoadingError
    {
        None,

        LicenseFileNotExist,

        CannotDecryptLicenseFile,

        CannotDeserializeLicenseFile,

        InvalidCredentialInLicenseFile,
        

        EvaluationFileNotExist,

        CannotDecryptEvaluationFile,

        CannotDeserializeEvaluationFile,

        CannotUpdateEvaluationFile,

        InvalidCredentialInEvaluationFile
    }
}
