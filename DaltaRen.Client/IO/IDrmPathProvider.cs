/*
 * Supplies the repository directory and the full file names of each store the client keeps, plus
 * the public key and the core decryption library. It also offers a call that initializes the
 * repository folder.
 */
namespace DaltaRen.Client.IO
{
    internal interface IDrmPathProvider
    {
        string RepositoryDirectory { get; }
        string LicenseRepositoryFullFileName { get; }
        string PublicKeyFullFileName { get; }
        string CoreDecryptionLibraryFullFileName { get; }
        string LicenseStatusChangeTrackFullFileName { get; }
        string ProductEvaluationRepositoryFullFileName { get; }
        string AddonEvaluationRepositoryFullFileName { get; }
        string LicenseStatusDescriptionFullFileName { get; }
        string LicenseArticleRepositoryFullFileName { get; }
        string LicenseBlacklistFullFileName { get; }

        void InitializeRepositoryFolder();
    }
}
