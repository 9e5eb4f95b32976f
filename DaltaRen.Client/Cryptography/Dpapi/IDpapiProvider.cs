using System.Security.Cryptography;


namespace DaltaRen.Client.Cryptography.Dpapi
{
    /// <summary>
    /// Interface for the data protection.
    /// </summary>
    public interface IDpapiProvider
    {
        /// <summary>
        /// Encrypts the specified user data.
        /// </summary>
        /// <param name="userData">The user data.</param>
        /// <param name="optionalEntropy">The optional entropy.</param>
        /// <param name="scope">The scope.</param>
        /// <returns>The encrypted byte array.</returns>
        byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope);

        /// <summary>
        /// Decrypts the specified encrypted data.
        /// </summary>
        /// <param name="encryptedData">The encrypted data.</param>
        /// <param name="optionalEntropy">The optional entropy.</param>
        /// <param name="scope">The scope.</param>
        /// <returns>The decrypted byte array.</returns>
        byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope);
    }
}
