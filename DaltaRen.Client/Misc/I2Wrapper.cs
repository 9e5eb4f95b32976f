/*
 * Exposes file decryption and encryption through the I2 contract. Each public method checks that
 * the application is authenticated and then delegates to the file encryptor: whole-file decryption
 * to one string, line-wise decryption to a string array, or encryption of a string into a file.
 */
using System;
using System.ComponentModel.Composition;
using DaltaRen.Client.Contract.Misc;
using DaltaRen.Client.Cryptography;

namespace DaltaRen.Client.Misc
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(I2))]
    internal class I2Wrapper : I2
    {
        private readonly IFileEncryptor _fileEncryptor;
        private readonly ICryptographyAuthentication _cryptographyAuthentication;

        [ImportingConstructor]
        public I2Wrapper(IFileEncryptor fileEncryptor, ICryptographyAuthentication cryptographyAuthentication)
        {
            _fileEncryptor = fileEncryptor;
            _cryptographyAuthentication = cryptographyAuthentication;
        }

        public string _1(string fileName)
        {
            CheckAuthentication();

            return _fileEncryptor.DecryptData(fileName);
        }

        public string[] _2(string fileName)
        {
            CheckAuthentication();

            return _fileEncryptor.DecryptLineEncryptedData(fileName);
        }

        /// <summary>
        /// This method takes the file name first, but EncryptData receives data first and file name
        /// second, so keep the two orders apart when editing either signature.
        /// </summary>
        public void _3(string fileName, string data)
        {
            CheckAuthentication();

            _fileEncryptor.EncryptData(data, fileName);
        }

        private void CheckAuthentication()
        {
            if (!_cryptographyAuthentication.IsApplicationAuthenticated)
            {
                // On a failed authentication check the call throws NotImplementedException and the
                // file encryptor is never reached.
                throw new NotImplementedException();
            }
        }
    }
}
