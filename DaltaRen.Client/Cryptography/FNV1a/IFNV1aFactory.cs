/*
 * Declares creating an IFNV1aHash, and the 256-bit variant is its only factory method.
 */
namespace DaltaRen.Client.Cryptography.FNV1a
{
    internal interface IFNV1aFactory
    {
        IFNV1aHash CreateFNV1a256();
    }
}
