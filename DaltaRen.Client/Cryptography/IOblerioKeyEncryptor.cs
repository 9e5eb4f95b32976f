/*
 * Declares string encryption and decryption in three paired forms: Base64 text, byte arrays, and
 * streams written or read directly.
 */
using System.IO;


namespace DaltaRen.Client.Cryptography
{
    internal interface IOblerioKeyEncryptor
    {
        string EncryptAndConvertToBase64String(string value);


        byte[] EncryptString(string value);

        void EncryptString(string value, Stream stream);
        


        string DecryptFromBase64String(string value);


        string DecryptToString(byte[] value);

        string DecryptToString(Stream stream);
    }
}
