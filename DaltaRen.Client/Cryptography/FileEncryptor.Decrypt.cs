using System;
using System.IO;

namespace DaltaRen.Client.Cryptography
{
    internal partial class FileEncryptor
    {
        /// <summary>
        /// Reads and decrypts the file; content that cannot be decrypted gives an empty text.
        /// </summary>
        public string DecryptData(string fileName)
        {
            using (_mutexCreator.CreateMutex(fileName, true))
            {
                try
                {
                    return RetryOnIOException(() => FileToString(fileName));
                }
                catch (Exception ex) when (!(ex is IOException))
                {
                    _logger.Warn($"{nameof(FileEncryptor)}.{nameof(DecryptData)} cannot decrypt {fileName}", ex);
                    return string.Empty;
                }
            }
        }

        public string[] DecryptLineEncryptedData(string fileName)
        {
            using (_mutexCreator.CreateMutex(fileName, true))
            {
                return RetryOnIOException(() => FileToStrings(fileName));
            }
        }

        private void RetryOnIOException(Action action)
        {
            RetryOnIOException<object>(() =>
            {
                action();
                return null;
            });
        }
    }
}
