/*
 * Declares encrypting one string into bytes, keyed by either a string key or salt bytes. It also
 * declares decrypting bytes back into an array of DeviceLicenseData entries or raw strings, with
 * either form of key.
 */
namespace DaltaRen.Client.Cryptography
{
    internal interface IDeviceDataEncryptor
    {
        byte[] Encrypt(string fileContent, string key);

        byte[] Encrypt(string fileContent, byte[] salt);

        DeviceLicenseData[] Decrypt(byte[] fileContent, string key);

        DeviceLicenseData[] Decrypt(byte[] fileContent, byte[] salt);

        string[] DecryptToRawString(byte[] fileContent, string key);

        string[] DecryptToRawString(byte[] fileContent, byte[] salt);
    }
}
