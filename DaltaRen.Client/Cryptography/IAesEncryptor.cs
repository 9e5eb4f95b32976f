using System.IO;


namespace DaltaRen.Client.Cryptography
{
    /// <summary>
    /// This interface describes the interaction with the AES encryption algorithm.
    /// </summary>
    internal interface IAesEncryptor
    {
        /// <summary>
        /// This method decrypts the specified byte array with AES algorithm using the specified 
        /// encryption key and initialization vector.
        /// <para />
        /// This communication function will throw an <see cref="System.Security.Cryptography.CryptographicException"/> if
        /// the passed key bytes are invalid or if the passed data bytes have a length of zero or exceed
        /// Int32.MaxValue (2,147,483,647) bytes. 
        /// </summary>
        /// <param name="encryptedData">Data to decrypt.</param>
        /// <param name="encryptionKey">Passphrase from which a pseudo-random password will be derived.</param>
        /// <param name="initializationVector">Initialization vector for encrypting algorithm.</param>
        /// <returns>The decrypted byte array.</returns>
        byte[] Decrypt(byte[] encryptedData, byte[] encryptionKey, byte[] initializationVector = null);

        /// <summary>
        /// This method decrypts a stream with AES algorithm using the specified 
        /// encryption key and initialization vector.
        /// <para />
        /// This communication function will throw an <see cref="System.Security.Cryptography.CryptographicException"/> if
        /// the passed key bytes are invalid or if the passed data stream has a length of zero or exceed
        /// Int32.MaxValue (2,147,483,647) bytes. 
        /// </summary>
        /// <param name="encryptedStream">Stream to decrypt.</param>
        /// <param name="encryptionKey">Passphrase from which a pseudo-random password will be derived.</param>
        /// <param name="initializationVector">Initialization vector for encrypting algorithm.</param>
        /// <returns>The decrypted byte array.</returns>
        byte[] Decrypt(Stream encryptedStream, byte[] encryptionKey, byte[] initializationVector = null);

        /// <summary>
        /// This method decrypts the specified byte array with AES algorithm using the specified 
        /// encryption key and initialization vector.
        /// <para />
        /// This communication function will log an error and will not throw an <see cref="System.Security.Cryptography.CryptographicException"/> if
        /// the passed key bytes are invalid or if the passed data bytes have a length of zero or exceed
        /// Int32.MaxValue (2,147,483,647) bytes. 
        /// </summary>
        /// <param name="encryptedData">Data to decrypt.</param>
        /// <param name="encryptionKey">Passphrase from which a pseudo-random password will be derived.</param>
        /// <param name="initializationVector">Initialization vector for encrypting algorithm.</param>
        /// <returns>The decrypted byte array.</returns>
        byte[] DecryptWithErrorLog(byte[] encryptedData, byte[] encryptionKey, byte[] initializationVector = null);

        /// <summary>
        /// This method decrypts a stream with AES algorithm using the specified 
        /// encryption key and initialization vector.
        /// <para />
        /// This communication function will log an error and will not throw an <see cref="System.Security.Cryptography.CryptographicException"/> if
        /// the passed key bytes are invalid or if the passed data stream has a length of zero or exceed
        /// Int32.MaxValue (2,147,483,647) bytes. 
        /// </summary>
        /// <param name="encryptedStream">Stream to decrypt.</param>
        /// <param name="encryptionKey">Passphrase from which a pseudo-random password will be derived.</param>
        /// <param name="initializationVector">Initialization vector for encrypting algorithm.</param>
        /// <returns>The decrypted byte array.</returns>
        byte[] DecryptWithErrorLog(Stream encryptedStream, byte[] encryptionKey, byte[] initializationVector = null);

        /// <summary>
        /// This method encrypts the specified byte array with AES algorithm using the specified 
        /// encryption key and initialization vector.
        /// <para />
        /// This communication function will throw an <see cref="System.Security.Cryptography.CryptographicException"/> if
        /// the passed key bytes are invalid or if the passed data bytes have a length of zero or exceed
        /// Int32.MaxValue (2,147,483,647) bytes. 
        /// </summary>
        /// <param name="byteData">Data to encrypt.</param>
        /// <param name="encryptionKey">Passphrase from which a pseudo-random password will be derived.</param>
        /// <param name="initializationVector">Initialization vector for encrypting algorithm.</param>
        /// <returns>The encrypted byte array.</returns>
        byte[] Encrypt(byte[] byteData, byte[] encryptionKey, byte[] initializationVector = null);

        /// <summary>
        /// This method encrypts the specified byte array with AES algorithm using the specified 
        /// encryption key and initialization vector.
        /// <para />
        /// This communication function will throw an <see cref="System.Security.Cryptography.CryptographicException"/> if
        /// the passed key bytes are invalid or if the passed data bytes have a length of zero or exceed
        /// Int32.MaxValue (2,147,483,647) bytes. 
        /// </summary>
        /// <param name="byteData">Data to encrypt.</param>
        /// <param name="outputStream">Output Stream to write data.</param>
        /// <param name="encryptionKey">Passphrase from which a pseudo-random password will be derived.</param>
        /// <param name="initializationVector">Initialization vector for encrypting algorithm.</param>
        void Encrypt(byte[] byteData, Stream outputStream, byte[] encryptionKey, byte[] initializationVector = null);

        /// <summary>
        /// This method encrypts the specified byte array with AES algorithm using the specified 
        /// encryption key and initialization vector.
        /// <para />
        /// This communication function will log an error and will not throw an <see cref="System.Security.Cryptography.CryptographicException"/> if
        /// the passed key bytes are invalid or if the passed data bytes have a length of zero or exceed
        /// Int32.MaxValue (2,147,483,647) bytes. 
        /// </summary>
        /// <param name="byteData">Data to encrypt.</param>
        /// <param name="encryptionKey">Passphrase from which a pseudo-random password will be derived.</param>
        /// <param name="initializationVector">Initialization vector for encrypting algorithm.</param>
        /// <returns>The encrypted byte array.</returns>
        byte[] EncryptWithErrorLog(byte[] byteData, byte[] encryptionKey, byte[] initializationVector = null);

        /// <summary>
        /// This method encrypts the specified byte array with AES algorithm using the specified 
        /// encryption key and initialization vector.
        /// <para />
        /// This communication function will log an error and will not throw an <see cref="System.Security.Cryptography.CryptographicException"/> if
        /// the passed key bytes are invalid or if the passed data bytes have a length of zero or exceed
        /// Int32.MaxValue (2,147,483,647) bytes. 
        /// </summary>
        /// <param name="byteData">Data to encrypt.</param>
        /// <param name="outputStream">Output Stream to write data.</param>
        /// <param name="encryptionKey">Passphrase from which a pseudo-random password will be derived.</param>
        /// <param name="initializationVector">Initialization vector for encrypting algorithm.</param>
        void EncryptWithErrorLog(byte[] byteData, Stream outputStream, byte[] encryptionKey, byte[] initializationVector = null);

        /// <summary>
        /// This method creates a salt key from the specified value.
        /// This communication function will throw an <see cref="System.Security.Cryptography.CryptographicException"/> if
        /// the passed salt bytes are invalid.
        /// </summary>
        /// <param name="saltValue">Passphrase for the salt key to be created.</param>
        /// <returns>A salted key.</returns>
        byte[] CreateSaltedKeyBytes(string saltValue);
    }
}
