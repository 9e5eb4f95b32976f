/*
 * Declares encrypting text into a named file, whole or line by line, and decrypting such a file
 * back as one string or one string per line.
 */
using System.Collections.Generic;


namespace DaltaRen.Client.Cryptography
{
    internal interface IFileEncryptor
    {
        string DecryptData(string fileName);

        string[] DecryptLineEncryptedData(string fileName);

        void EncryptData(string data, string fileName);

        void EncryptDataByLine(IEnumerable<string> data, string fileName);
    }
}
