using System;
using System.IO;

namespace DaltaRen.Client.AccessControl
{
    internal partial class DrmFileSecurity
    {
        //-----------------------------------------------------------------------
        private void EnsureCredentialStorage()
        {
            if (!this.bStorageInitialized || !this.iDirectory.Exists(this.credentialBasePath))
            {
                this.CreateCredentialStorage();
            }
        }

        //-----------------------------------------------------------------------
        private void DeleteCredentialFile(Guid id)
        {
            var path = this.ComposeCredentialFilePath(id);
            if (this.iFile.Exists(path))
            {
                this.iFile.SetAttributes(path, FileAttributes.Normal);
                this.iFile.Delete(path);
            }
        }
    }

    internal enum CredentialError
    {
        FileNotFound = 1,
        FileCannotBeRead = 2,
        Modified = 3,
        MismatchingMachine = 4
    }

    /// <summary>
    /// Thrown when the credential of a protected file is missing or does not match.
    /// </summary>
    internal class InvalidCredentialException : Exception
    {
        public InvalidCredentialException(Guid credentialId, string message, Exception innerException) : base(message, innerException)
        {
            CredentialId = credentialId;
        }

        public Guid CredentialId { get; }
    }

    /// <summary>
    /// Thrown when a credential cannot be created.
    /// </summary>
    internal class CredentialGenerationException : Exception
    {
        public CredentialGenerationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    internal static class MessageStrings
    {
        public const string credential_is_not_valid = "The credential is not valid (error {0}).";
        public const string security = "Security";
        public const string credential_file_not_created = "The credential file could not be created.";
        public const string credential_protection_failed = "The credential could not be protected.";
    }

    internal static class ByteArrayExtensions
    {
        /// <summary>
        /// Compares two byte arrays in a time that depends only on their lengths.
        /// </summary>
        public static bool SequenceEqualConstantTime(this byte[] first, byte[] second)
        {
            if (first == null || second == null || first.Length != second.Length)
            {
                return false;
            }

            var difference = 0;
            for (var i = 0; i < first.Length; i++)
            {
                difference |= first[i] ^ second[i];
            }
            return difference == 0;
        }
    }
}
