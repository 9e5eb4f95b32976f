/*
 * Returns a new FNV1a256 on each call, so every caller gets its own hash state to dispose.
 */
using System.ComponentModel.Composition;

namespace DaltaRen.Client.Cryptography.FNV1a
{
    [Export(typeof (IFNV1aFactory))]
    internal class FNV1aFactory : IFNV1aFactory
    {
        public IFNV1aHash CreateFNV1a256()
        {
            return new FNV1a256();
        }
    }
}
