/*
 * Encrypts strings to bytes, Base64 text or a stream with AES, and decrypts them back to strings.
 * Both key byte arrays are built once, and MEF shares a single instance. Every public decrypt path
 * converts its input to bytes or reads a stream, then goes through a private Decrypt. That Decrypt
 * tries the release key first and falls back to the developer key. Encryption always uses the
 * release key.
 */
using System.ComponentModel.Composition;
using System.IO;
using DaltaRen.Client.Cryptography.IO;
using DaltaRen.Contract.Logging;
using DaltaRen.Shared.Infrastructure;

namespace DaltaRen.Client.Cryptography
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IOblerioKeyEncryptor))]
    internal class OblerioKeyEncryptor : IOblerioKeyEncryptor
    {
        private readonly IAesEncryptor _aes;
        private readonly byte[] _fileEncryptionPasswordBytes;
        private readonly byte[] _developerFileEncryptionPasswordBytes;
        private readonly ILogger _logger;

        [ImportingConstructor]
        public OblerioKeyEncryptor(IAesEncryptor aesEncryptor, ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.GetLogger(typeof(OblerioKeyEncryptor));
            _aes = aesEncryptor;
            // The salted key bytes are computed here once and reused for every call, so the AES
            // helper does not rebuild them per operation.
            _fileEncryptionPasswordBytes = _aes.CreateSaltedKeyBytes(DrmConfidentialKeys.FILE_ENCRYPTION_PASSWORD);
            _developerFileEncryptionPasswordBytes = _aes.CreateSaltedKeyBytes(DrmConfidentialKeys.DEVELOPER_FILE_ENCRYPTION_PASSWORD);
        }

        /// <summary>
        /// Chain for a Base64 input: Base64 text, then bytes, then decrypted bytes, then a string.
        /// </summary>
        public string DecryptFromBase64String(string value) => DecryptToString(DrmEncodingProvider.Base64StringToBytes(value));

        public string DecryptToString(byte[] value) => DrmEncodingProvider.BytesToString(Decrypt(value));

        public string DecryptToString(Stream value) => DrmEncodingProvider.BytesToString(Decrypt(value));

        public string EncryptAndConvertToBase64String(string value) => DrmEncodingProvider.BytesToBase64String(EncryptString(value));

        /// <summary>
        /// Only the release key encrypts, so this output succeeds on the first attempt in Decrypt.
        /// The developer key exists only for reading data encrypted elsewhere.
        /// </summary>
        public byte[] EncryptString(string value) => _aes.EncryptWithErrorLog(DrmEncodingProvider.StringToBytes(value), _fileEncryptionPasswordBytes);

        public void EncryptString(string value, Stream stream) => _aes.EncryptWithErrorLog(DrmEncodingProvider.StringToBytes(value), stream, _fileEncryptionPasswordBytes);

        private byte[] Decrypt(byte[] value)
        {
            // The bare catch means any exception from the release-key attempt triggers the
            // fallback, not just a wrong-key failure.
            try
            {
                return _aes.Decrypt(value, _fileEncryptionPasswordBytes);
            }
            catch
            {
                _logger.Info("Could not decrypt file with release key. Proceeding with developer key.");
                // The developer-key attempt goes through the error-logging variant, so its failure
                // is handled by the AES helper rather than here.
                return _aes.DecryptWithErrorLog(value, _developerFileEncryptionPasswordBytes);
            }
        }

        private byte[] Decrypt(Stream value)
        {
            try
            {
                return _aes.Decrypt(value, _fileEncryptionPasswordBytes);
            }
            catch
            {
                _logger.Info("Could not decrypt file with release key. Proceeding with developer key.");
                // This developer-key attempt is not caught, so its exception reaches the caller.
                return _aes.Decrypt(value, _developerFileEncryptionPasswordBytes);
            }
        }
    }
}
