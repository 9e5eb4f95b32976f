using System;

namespace DaltaRen.Client.Cryptography
{
    internal partial class FileEncryptor
    {
        public string DecryptData(string fileName)
        {
            using (_mutexCreator.CreateMutex(fileName, true))
            {
                return Read(() => FileToString(fileName));
            }
        }

        public string[] DecryptLineEncryptedData(string fileName)
        {
            using (_mutexCreator.CreateMutex(fileName, true))
            {
                return Read(() => FileToStrings(fileName));
            }
        }

        private void Read(Action action)
        {
            Read<object>(() =>
            {
                action();
                return null;
            });
        }
    }
}
