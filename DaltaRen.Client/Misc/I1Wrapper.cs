/*
 * Exposes device-data encryption and decryption through the I1 contract, with overloads that take
 * the key either as a string or as bytes. Every public method first runs CheckAuthentication and
 * only then delegates to the device data encryptor, so no data is processed for an unauthenticated
 * application. Being a shared part, one instance is used for all callers.
 */
using System;
using System.ComponentModel.Composition;
using DaltaRen.Client.Contract.Misc;
using DaltaRen.Client.Cryptography;

namespace DaltaRen.Client.Misc
{
    [Export(typeof(I1))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class I1Wrapper : I1
    {
        private readonly IDeviceDataEncryptor _deviceDataEncryptor;
        private readonly ICryptographyAuthentication _cryptographyAuthentication;

        [ImportingConstructor]
        public I1Wrapper(IDeviceDataEncryptor deviceDataEncryptor, ICryptographyAuthentication cryptographyAuthentication)
        {
            _deviceDataEncryptor = deviceDataEncryptor;
            _cryptographyAuthentication = cryptographyAuthentication;
        }

        /// <summary>
        /// Returns the string array produced by DecryptToRawString for the given encrypted bytes
        /// and key.
        /// </summary>
        public string[] _1(byte[] encryptedData, string key)
        {
            CheckAuthentication();

            return _deviceDataEncryptor.DecryptToRawString(encryptedData, key);
        }

        public byte[] _2(string data, string key)
        {
            CheckAuthentication();

            return _deviceDataEncryptor.Encrypt(data, key);
        }

        public string[] _1(byte[] encryptedData, byte[] key)
        {
            CheckAuthentication();

            return _deviceDataEncryptor.DecryptToRawString(encryptedData, key);
        }

        public byte[] _2(string data, byte[] key)
        {
            CheckAuthentication();

            return _deviceDataEncryptor.Encrypt(data, key);
        }

        /// <summary>
        /// The authentication flag is read on every call, not cached, so a change in its state
        /// applies to the next call. When it is false, NotImplementedException is thrown before the
        /// encryptor is touched.
        /// </summary>
        private void CheckAuthentication()
        {
            if (!_cryptographyAuthentication.IsApplicationAuthenticated)
            {
                throw new NotImplementedException();
            }
        }
    }
}
