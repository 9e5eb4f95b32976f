using System;
using System.ComponentModel.Composition;
using System.Linq;
using DaltaRen.Client.Contract;
using DaltaRen.Client.Cryptography.FNV1a;
using DaltaRen.Shared.Infrastructure.License;
using ILicenseFormatter = DaltaRen.Client.Contract.LicenseManagement.ILicenseFormatter;

namespace DaltaRen.Client.Cryptography
{
    [Export(typeof(IDeviceDataEncryptor))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class DeviceDataEncryptor : IDeviceDataEncryptor
    {
        private static readonly char[] _separator = new char[1];

        private readonly byte[] _IV;

        private readonly IAesEncryptor _aesEncryptor;

        private readonly IFNV1aFactory _fnV1AHashCreator;

        private readonly ILicenseFormatter _licenseFormatter;

        [ImportingConstructor]
        public DeviceDataEncryptor(IAesEncryptor aesEncryptor, IFNV1aFactory fnv1AHashFactory, IVectorGenerator vectorGenerator, ILicenseFormatter licenseFormatter)
        {
            _aesEncryptor = aesEncryptor;
            _fnV1AHashCreator = fnv1AHashFactory;
            _licenseFormatter = licenseFormatter;
            _IV = vectorGenerator.GenerateIV();
        }

        /// <summary>
        /// Decrypts the given content.
        /// </summary>
        /// <param name="contentToDecrypt">The data should be decrypted</param>
        /// <param name="secret">Secret whose UTF-8 bytes are hashed with FNV-1a 256 to form the key.</param>
        /// <returns>DeviceLicenseData - Containing the unencrypted and serialized values.</returns>
        public DeviceLicenseData[] Decrypt(Byte[] contentToDecrypt, String secret)
        {
            var keyBytes = DrmEncodingProvider.StringToBytes(secret);

            return Decrypt(contentToDecrypt, keyBytes);
        }

        /// <summary>
        /// Decrypts the given content.
        /// </summary>
        /// <param name="contentToDecrypt">The data should be decrypted</param>
        /// <param name="secret">Secret whose UTF-8 bytes are hashed with FNV-1a 256 to form the key.</param>
        /// <returns>String[] - containing the unencrypted and not converted licenses</returns>
        public String[] DecryptToRawString(Byte[] contentToDecrypt, String secret)
        {
            var keyBytes = DrmEncodingProvider.StringToBytes(secret);

            return DecryptToRawString(contentToDecrypt, keyBytes);
        }

        /// <summary>
        /// Encrypt the value in the content with the given secret
        /// </summary>
        public Byte[] Encrypt(String content, String secret)
        {
            byte[] keyBs = DrmEncodingProvider.StringToBytes(secret);
            return Encrypt(content, keyBs);
        }

        public DeviceLicenseData[] Decrypt(Byte[] contentToDecrypt, Byte[] key)
        {
            var decrypted = DecryptToString(contentToDecrypt, key);

            return ConvertToResult(decrypted);
        }

        public String[] DecryptToRawString(Byte[] contentToDecrypt, Byte[] key)
        {
            var decrypted = DecryptToString(contentToDecrypt, key);

            return ConvertToRawString(decrypted);
        }

        /// <summary>
        /// Encrypt data
        /// </summary>
        public Byte[] Encrypt(String content, Byte[] keyBs)
        {
            var contentBytes = DrmEncodingProvider.StringToBytes(content);
            var key = CreateFNV1a256Key(keyBs);

            var aesResult = EncryptWithAes(contentBytes, key, _IV);

            var result = aesResult.Concat(_IV);

            return result.ToArray();
        }

        /// <summary>
        /// Splits the byte-array content in 2 chunks, content- and macValue
        /// </summary>
        /// <param name="content">The input wich should be chunked</param>
        /// <param name="contentBytes">The result wich conents all data before the latest 16 bytes</param>
        /// <param name="macValue">The result wich conents all data after the latest 16 bytes</param>
        private static void ExtractMacValue(Byte[] content, out Byte[] contentBytes, out Byte[] macValue)
        {
            contentBytes = new Byte[content.Length - 16];
            Array.Copy(content, contentBytes, content.Length - 16);

            macValue = new Byte[16];
            Array.Copy(content, contentBytes.Length, macValue, 0, 16);
        }

        private static String[] ConvertToRawString(String decrypted)
        {
            return decrypted.Split(_separator, StringSplitOptions.RemoveEmptyEntries);
        }

        private DeviceLicenseData[] ConvertToResult(String decrypted)
        {
            var convertedEntries = ConvertToRawString(decrypted);

            return convertedEntries.Select(ConvertEntry).ToArray();
        }

        private DeviceLicenseData ConvertEntry(String entry)
        {
            if (entry.Length < 40)
            {
                throw new LicenseDecryptionException("Record corrupted ['" + entry + "']. Needed valid license first!");
            }

            var licenseKey = _licenseFormatter.AddDashToLicense(entry.Substring(0, 40));

            var customerName = entry.Length > 40 ? entry.Substring(40, entry.Length - 40) : String.Empty;

            return new DeviceLicenseData(licenseKey, customerName);
        }

        /// <summary>
        ///     Decrypts the given content.
        ///     Expects the 16 bytes IV at the end of the byte-array
        /// </summary>
        /// <param name="draft">The data should be decrypted</param>
        /// <param name="keyBytes">Key bytes, hashed with FNV-1a 256 to form the AES key.</param>
        /// <returns>The decrypted content as string.</returns>
        private String DecryptToString(Byte[] draft, Byte[] keyBytes)
        {
            var key = CreateFNV1a256Key(keyBytes);

            Byte[] contentToDecrypt, macValue;

            ExtractMacValue(draft, out contentToDecrypt, out macValue);

            var decrypted = Decrypt(key, contentToDecrypt, macValue);

            return DrmEncodingProvider.BytesToString(decrypted);
        }

        private Byte[] CreateFNV1a256Key(Byte[] content)
        {
            Byte[] key;
            using (var fnv1A256 = _fnV1AHashCreator.CreateFNV1a256())
            {
                key = fnv1A256.ComputeHash(content);
            }

            return key;
        }

        private Byte[] Decrypt(Byte[] key, Byte[] content, Byte[] macValue)
        {
            try
            {
                return _aesEncryptor.DecryptWithErrorLog(content, key, macValue);
            }
            catch (Exception ex)
            {
                throw new LicenseDecryptionException("Can't decrypt due to invalid key or corrupt input data", ex);
            }
        }

        /// <summary>
        /// Encrypt content with aes
        /// </summary>
        private Byte[] EncryptWithAes(Byte[] content, Byte[] key, Byte[] iV)
        {
            return _aesEncryptor.EncryptWithErrorLog(content, key, iV);
        }
    }
}
