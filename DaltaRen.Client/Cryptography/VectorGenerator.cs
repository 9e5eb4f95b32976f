/*
 * Builds a 16-byte AES IV from the platform's cryptographic random generator. Each byte is then
 * masked to 0..127.
 */
using System.ComponentModel.Composition;
using System.Security.Cryptography;

namespace DaltaRen.Client.Cryptography
{
    [Export(typeof(IVectorGenerator))]
    internal class VectorGenerator : IVectorGenerator
    {
        private const int AES_IV_LENGTH = 16;

        public byte[] GenerateIV()
        {
            var bytes = new byte[AES_IV_LENGTH];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            for (var i = 0; i < AES_IV_LENGTH; i++)
            {
                // Clears the top bit of each byte. For example, 0xC5 & 0x7F gives 0x45.
                bytes[i] = (byte)(bytes[i] & 0x7F);
            }
            return bytes;
        }
    }
}
