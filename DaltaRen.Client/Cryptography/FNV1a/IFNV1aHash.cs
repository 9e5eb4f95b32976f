namespace DaltaRen.Client.Cryptography.FNV1a
{
    internal interface IFNV1aHash : IHashAlgorithm
    {
    }
}
