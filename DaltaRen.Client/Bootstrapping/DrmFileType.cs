/*
 * Tells the license file apart from the evaluation file, for example when the loading errors
 * tracker records errors per file.
 */
namespace DaltaRen.Client.Bootstrapping
{
    internal enum DrmFileType
    {
        LicenseFile,
        EvaluationFile
    }
}
