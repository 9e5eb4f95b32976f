/*
 * Encrypts and decrypts byte arrays and streams with AES in CBC mode and PKCS7 padding, and
 * derives 32-byte keys from strings with PBKDF2 (Rfc2898DeriveBytes) over a fixed salt. The
 * byte-array and stream overloads all end in DecryptStream or EncryptToStream, and both build
 * their cipher through CreateSymmetricAlgorithm. That method falls back to the IV computed in the
 * constructor when the caller passes null. The WithErrorLog variants log the failure and rethrow
 * the same exception. The class is exported as one shared MEF part, so the default IV and the
 * logger are shared by all importers.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Security.Cryptography;
using DaltaRen.Client.Cryptography.IO;
using DaltaRen.Contract.Logging;

namespace DaltaRen.Client.Cryptography
{
    [Export(typeof(IAesEncryptor))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal sealed class AesEncryptor : IAesEncryptor
    {
        /// <summary>
        /// PBKDF2 iteration count. Changing it changes every key from CreateSaltedKeyBytes, so data
        /// encrypted with the old value would no longer decrypt.
        /// </summary>
        private const int Iterations = 1000;
        /// <summary>
        /// 32 bytes is a 256-bit key, which makes the Aes instance run AES-256 once the key is
        /// assigned.
        /// </summary>
        private const int KeyLength = 32;
        /// <summary>
        /// Its UTF-8 bytes become the default IV, so the encoding must be exactly 16 bytes; Aes.IV
        /// rejects any other length.
        /// </summary>
        private const string IvString = "IV-PLACEHOLDER16";
        /// <summary>
        /// Salt for key derivation. Any change alters every derived key.
        /// </summary>
        private const string SaltString = "SALT-PLACEHOLDER";

        /// <summary>
        /// Computed once in the constructor and used whenever a caller passes a null IV.
        /// </summary>
        private readonly byte[] _IV;
        private readonly ILogger _logger;

        [ImportingConstructor]
        public AesEncryptor(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.GetLogger(typeof(AesEncryptor));
            _IV = DrmEncodingProvider.StringToBytes(IvString);
        }

        /// <inheritdoc />
        public byte[] CreateSaltedKeyBytes(String key)
        {
            // Salt and iteration count are fixed, so the same key string always yields the same 32
            // bytes. The key can therefore be re-derived instead of stored.
            byte[] result;
            var saltBytes = GetSaltBytes();
            using (var kd = new Rfc2898DeriveBytes(key, saltBytes, Iterations))
            {
                result = kd.GetBytes(KeyLength);
            }

            return result;
        }

        /// <inheritdoc />
        public byte[] Decrypt(byte[] content, byte[] key, byte[] iV = null)
        {
            // Wraps the array in a MemoryStream so both Decrypt overloads share DecryptStream.
            using (var ms = new MemoryStream(content))
            {
                return DecryptStream(ms, key, iV);
            }
        }

        /// <inheritdoc />
        public byte[] Decrypt(Stream inputStream, byte[] key, byte[] iV = null)
        {
            // Reads from the stream's current position to its end. The stream is not disposed
            // here.
            return DecryptStream(inputStream, key, iV);
        }

        /// <inheritdoc />
        public byte[] DecryptWithErrorLog(byte[] content, byte[] key, byte[] iV = null)
        {
            try
            {
                return Decrypt(content, key, iV);
            }
            catch (Exception ex)
            {
                // Only the message is logged. The bare throw rethrows the original exception with
                // its stack trace.
                _logger.ErrorFormat("Error while decrypting content: '{0}'", ex.Message);
                throw;
            }
        }

        /// <inheritdoc />
        public byte[] DecryptWithErrorLog(Stream stream, byte[] key, byte[] iV = null)
        {
            try
            {
                return Decrypt(stream, key, iV);
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Error while decrypting content: '{0}'", ex.Message);
                throw;
            }
        }

        /// <inheritdoc />
        public byte[] Encrypt(byte[] content, byte[] key, byte[] iV = null)
        {
            // The result is the ciphertext alone, with no IV attached. The decrypting side must
            // supply the same IV, or rely on the same default.
            using (var memoryStream = new MemoryStream())
            {
                Encrypt(content, memoryStream, key, iV);
                return memoryStream.ToArray();
            }
        }

        /// <inheritdoc />
        public void Encrypt(byte[] content, Stream outputStream, byte[] key, byte[] iV = null)
        {
            // The ciphertext is written to outputStream starting at its current position.
            EncryptToStream(content, outputStream, key, iV);
        }

        /// <inheritdoc />
        public byte[] EncryptWithErrorLog(byte[] content, byte[] key, byte[] iV = null)
        {
            try
            {
                return Encrypt(content, key, iV);
            }
            catch (Exception ex)
            {
                _logger.Error("Error while encrypting content.", ex);
                throw;
            }
        }

        /// <inheritdoc />
        public void EncryptWithErrorLog(byte[] content, Stream outputStream, byte[] key, byte[] iV = null)
        {
            try
            {
                Encrypt(content, outputStream, key, iV);
            }
            catch (Exception ex)
            {
                _logger.Error("Error while encrypting content.", ex);
                throw;
            }
        }

        private static byte[] GetSaltBytes()
        {
            return DrmEncodingProvider.StringToBytes(SaltString);
        }

        private byte[] DecryptStream(Stream inputStream, byte[] key, byte[] iV)
        {
            using (var aes = CreateSymmetricAlgorithm(key, iV))
            using (var decryptor = aes.CreateDecryptor())
            using (var outMemory = new MemoryStream())
            using (var cs = new CryptoStream(outMemory, decryptor, CryptoStreamMode.Write))
            {
                // Copies in 4096-byte chunks, so the input needs no known length and need not be
                // seekable.
                var readBuffer = new Byte[4096];

                int read;
                while ((read = inputStream.Read(readBuffer, 0, readBuffer.Length)) > 0)
                {
                    cs.Write(readBuffer, 0, read);
                }

                // Decrypts the last block and strips the PKCS7 padding. A wrong key, wrong IV or
                // corrupt input usually shows up here as a CryptographicException. It must run
                // before ToArray, or the final block would be missing.
                cs.FlushFinalBlock();

                return outMemory.ToArray();
            }
        }

        private void EncryptToStream(byte[] content, Stream outputStream, byte[] key, byte[] iV)
        {
            using (var aes = CreateSymmetricAlgorithm(key, iV))
            using (var encryptor = aes.CreateEncryptor())
            using (var cs = new CryptoStream(new PassthroughStream(outputStream), encryptor, CryptoStreamMode.Write))
            {
                cs.Write(content, 0, content.Length);
                // PKCS7 always adds 1 to 16 bytes. For example, 20 bytes of plaintext give 32
                // bytes of ciphertext, and an empty array gives one 16-byte block.
                cs.FlushFinalBlock();
            }
        }

        /// <summary>
        /// The key must be 16, 24 or 32 bytes and the IV 16 bytes, or the setters throw. The caller
        /// disposes the returned instance.
        /// </summary>
        private Aes CreateSymmetricAlgorithm(byte[] key, byte[] iV)
        {
            var aes = Aes.Create();
            aes.Key = key;
            if (iV == null)
            {
                iV = _IV;
            }

            aes.IV = iV;
            aes.Padding = PaddingMode.PKCS7;
            aes.Mode = CipherMode.CBC;
            return aes;
        }
    }
}
