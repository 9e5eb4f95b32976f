/*
 * Issues and checks machine-bound credentials, each a random GUID kept as a hidden file named
 * after the GUID under a folder derived from the hardware ID. GenerateCredential picks an unused
 * GUID, protects its bytes with DPAPI at machine scope, using those same bytes as entropy, and
 * writes the result. VerifyCredential rebuilds the same path, requires the file, unprotects its
 * content with the GUID bytes as entropy and compares the output to the GUID in constant time. The
 * base path is computed once in the constructor and shared by every method that builds a file
 * path.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using DaltaRen.Client.Contract.Engineering.SystemInteraction;
using DaltaRen.Client.Cryptography.Dpapi;
using DaltaRen.Contract.Logging;

using Assembly = System.Reflection.Assembly;
using ComponentModel = System.ComponentModel;
using Environment = System.Environment;
using Path = System.IO.Path;

namespace DaltaRen.Client.AccessControl
{
    //---------------------------------------------------------------------------
    [ComponentModel.Composition.PartCreationPolicy(
        ComponentModel.Composition.CreationPolicy.Shared)]
    [ComponentModel.Composition.Export(typeof(IDrmFileSecurity))]
    internal partial class DrmFileSecurity
        : IDrmFileSecurity
    {
        private readonly IFile      iFile;
        private readonly IDirectory iDirectory;
        private readonly IHardwareInfoDetector iHardware;
        private readonly IDpapiProvider iDpapi;
        private readonly ILogger logger;

        /// <summary>
        /// Folder that holds all credential files, ending in the sanitized hardware ID plus a
        /// separator; set once, from the constructor.
        /// </summary>
        private string credentialBasePath;
        /// <summary>
        /// Set true once CreateCredentialStorage has made the folder; the constructor leaves it
        /// false because computing the path creates nothing on disk.
        /// </summary>
        private bool bStorageInitialized;



        [ComponentModel.Composition.ImportingConstructor]
        public DrmFileSecurity(
            IFile          file,
            IDirectory 	   directory,
            IHardwareInfoDetector hwInfo,
            IDpapiProvider dpapiProvider,
            ILoggerFactory loggerFactory)
        {
            this.iFile      = file;
            this.iDirectory = directory;
            this.iHardware  = hwInfo;
            this.iDpapi     = dpapiProvider;

            this.logger = loggerFactory.GetLogger(GetType().FullName);

            // The base path must be ready before any public method runs, since every credential
            // path is combined from it.
            this.PrepareCredentialStorage();
            this.bStorageInitialized = false;
        }

        //-----------------------------------------------------------------------
        private static void ThrowCredentialException(
            Guid id, CredentialError error, Exception inner)
        {
            // The message carries the error as its numeric code, so FileNotFound or Modified
            // appear as integers rather than names.
            var message = string.Format(
                MessageStrings.credential_is_not_valid,
                (int)error);
            throw new InvalidCredentialException(id, message, inner);
        }
        //-----------------------------------------------------------------------
        private static bool IsExpectedCredentialRelatedException(Exception ex)
        {
            return ex is ArgumentException ||
                   ex is IOException ||
                   ex is NotSupportedException ||
                   ex is UnauthorizedAccessException;
        }

        //-----------------------------------------------------------------------
        private void PrepareCredentialStorage()
        {
            // Characters invalid in paths, plus space, colon, backslash, dot, question mark and
            // asterisk, each become an underscore, so a hardware ID of "AB:12 CD" yields the
            // folder name "AB_12_CD".
            var invalidChars = Path.GetInvalidPathChars()
                .Concat(@" :\.?*").ToArray();
            var reservedFileName = new StringBuilder();

            var systemId = iHardware.HardwareId;
            foreach (char c in systemId)
            {
                reservedFileName.Append(
                    invalidChars.Contains(c) ? '_' : c);
            }
            // The trailing separator marks the sanitized ID as a folder level of the base path.
            reservedFileName.Append(Path.DirectorySeparatorChar);

            var systemIdPath = reservedFileName.ToString();

            var commonDocuments = Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonDocuments);
            // The base path is common documents, or common application data when that path comes
            // back empty, then the security subfolder, then the hardware ID folder.
            credentialBasePath = Path.Combine(
                // Mono has no common documents folder
                commonDocuments.Length > 0 ? commonDocuments : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                MessageStrings.security,
                systemIdPath);
        }

        //-----------------------------------------------------------------------
        private string ComposeCredentialFilePath(Guid id)
        {
            // Each file is named by the GUID's default 36-character hyphenated form, directly
            // inside the base folder.
            return Path.Combine(
                this.credentialBasePath,
                id.ToString());
        }

        //-----------------------------------------------------------------------
        public void VerifyCredential(Guid id)
        {
            // Both checks throw InvalidCredentialException on failure; the existence check runs
            // first so a missing file reports FileNotFound rather than a read error.
            string credentialPath = this.ComposeCredentialFilePath(id);

            this.AssureCredentialFileExists(id, credentialPath);
            this.ValidateCredentialContent(id, credentialPath);
        }

        //-----------------------------------------------------------------------
        public Guid GenerateCredential()
        {
            string credentialPath;
            Guid credential;

            // Draws new GUIDs until one has no file yet, skipping any GUID whose file already
            // exists.
            do
            {
                credential = Guid.NewGuid();
                credentialPath = this.ComposeCredentialFilePath(credential);
            }
            while (this.iFile.Exists(credentialPath));

            this.CreateCredential(credential, credentialPath);

            return credential;
        }

        //-----------------------------------------------------------------------
        private void CreateCredential(Guid credential, string credentialPath)
        {
            // The folder must exist before the file is created, and protection runs before
            // writing, so a DPAPI failure leaves no file behind.
            this.EnsureCredentialStorage();

            var protectedCredential = this.ProtectCredential(credential);
            this.WriteCredentialFile(credentialPath, protectedCredential);
        }

        //-----------------------------------------------------------------------
        private void WriteCredentialFile(
            string          path,
            byte[]          content)
        {
            try
            {
                using (var stream = this.iFile.Create(path))
                {
                    stream.Write(content, 0, content.Length);
                }

                // Make the credential file Hidden so that it does not
                // clutter the directory or lead users to delete it
                this.iFile.SetAttributes(
                    path, FileAttributes.Hidden | FileAttributes.System);
            }
            catch (Exception ex)
            {
                // Any failure while writing or setting attributes, whatever its type, is rethrown
                // as CredentialGenerationException with the original inside.
                throw new CredentialGenerationException(
                    MessageStrings.credential_file_not_created, ex);
            }
        }

        //-----------------------------------------------------------------------
        private byte[] ProtectCredential(Guid credential)
        {
            try
            {
                // The GUID's 16 bytes serve as both the secret and the entropy, so verification
                // must pass the same bytes to unprotect the blob.
                var messageBytes = credential.ToByteArray();

                // Encrypt the new credential message before storing it
                // within.
                return this.iDpapi.Protect(
                    messageBytes,
                    messageBytes,
                    DataProtectionScope.LocalMachine);
            }
            catch (DpapiRuntimeException ex)
            {
                // Only DpapiRuntimeException is wrapped here; other exceptions pass up unchanged.
                throw new CredentialGenerationException(
                    MessageStrings.credential_protection_failed, ex);
            }
        }

        //-----------------------------------------------------------------------
        private void AssureCredentialFileExists(
            Guid            id,
            string          path)
        {
            if (!this.iFile.Exists(path))
            {
                ThrowCredentialException(id, CredentialError.FileNotFound, null);
            }
        }

        //-----------------------------------------------------------------------
        private void ValidateCredentialContent(
            Guid            id,
            string          credentialPath)
        {
            var message = id.ToByteArray();
            var stored = this.ReadCredentialFile(id, credentialPath);
            // The stored blob is unprotected with the GUID bytes as entropy, then compared with
            // those bytes in constant time, so timing does not reveal where the first difference
            // lies.
            var calculated = this.ProtectMessageForCheck(
                id,
                stored,
                message);
            // Credential and protected content of the file should be equal
            if (!calculated.SequenceEqualConstantTime(message))
            {
                ThrowCredentialException(id, CredentialError.Modified, null);
            }
        }

        //-----------------------------------------------------------------------
        private byte[] ProtectMessageForCheck(
            Guid id,
            byte[]          content,
            byte[]          entropy)
        {
            try
            {
                // Decrypts the stored blob at machine scope; a DpapiRuntimeException becomes
                // InvalidCredentialException with code MismatchingMachine.
                return this.iDpapi.Unprotect(
                    content,
                    entropy,
                    DataProtectionScope.LocalMachine);
            }
            catch (DpapiRuntimeException ex)
            {
                ThrowCredentialException(
                    id, CredentialError.MismatchingMachine, ex);
            }

            // Not reached, since ThrowCredentialException always throws; the return only satisfies
            // the compiler.
            return null;
        }

        //-----------------------------------------------------------------------
        private byte[] ReadCredentialFile(Guid id, string path)
        {
            try
            {
                // Any read failure, of whatever type, becomes InvalidCredentialException with code
                // FileCannotBeRead.
                return this.iFile.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                ThrowCredentialException(
                    id, CredentialError.FileCannotBeRead, ex);
            }

            return null;
        }

        //-----------------------------------------------------------------------
        private void CreateCredentialStorage()
        {
            // CreateDirectory also succeeds when the folder exists, and assigning Attributes
            // replaces any other attributes with Hidden and System.
            this.iDirectory.CreateDirectory(this.credentialBasePath).Attributes =
                FileAttributes.Hidden | FileAttributes.System;
            this.bStorageInitialized = true;
        }

        //-----------------------------------------------------------------------
        public void InvalidateCredential(Guid id)
        {
            this.DeleteCredentialFile(id);
        }
    }
}
