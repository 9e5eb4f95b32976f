/*
 * Declares producing an initialization vector as a byte array.
 */
namespace DaltaRen.Client.Cryptography
{
    internal interface IVectorGenerator
    {
        byte[] GenerateIV();
    }
}
