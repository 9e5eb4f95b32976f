/*
 * Computes a 256-bit FNV-1a hash as a .NET HashAlgorithm. The running state is a BigInteger that
 * starts at _START and is updated per input byte. HashFinal turns that state into exactly 32
 * big-endian bytes. The explicit IHashAlgorithm members just forward to the inherited
 * HashAlgorithm methods.
 */
using System;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

namespace DaltaRen.Client.Cryptography.FNV1a
{
    [Export(typeof(IFNV1aHash))]
    internal sealed class FNV1a256 : HashAlgorithm, IFNV1aHash
    {
        /// <summary>
        /// Equals 2^256 (hex 1 followed by 64 zeros). Reducing modulo this value keeps the state
        /// within 256 bits.
        /// </summary>
        private readonly BigInteger _BIG_INTEGER;

        private readonly BigInteger _PRIME;

        private readonly BigInteger _START;

        private BigInteger _hash;

        public FNV1a256()
        {
            HashSizeValue = 256;
            _START = BigInteger.Parse("16F58E31C8A4BCFE2D4802D926B6E913F9F3B25F6D09F377235EFD7FFC1A9D2B", NumberStyles.AllowHexSpecifier);
            // With AllowHexSpecifier, a first digit of 8 or higher parses as negative, so the
            // leading 0 keeps this value positive.
            _PRIME = BigInteger.Parse("01000000000000000000000000000000000000000163", NumberStyles.AllowHexSpecifier);
            _BIG_INTEGER = BigInteger.Parse("010000000000000000000000000000000000000000000000000000000000000000", NumberStyles.AllowHexSpecifier);
            Initialize();
        }

        public override void Initialize()
        {
            _hash = _START;
        }

        /// <summary>
        /// For each byte, XOR it into the low 8 bits, then multiply by the prime and reduce modulo
        /// 2^256. Empty input leaves the state at _START.
        /// </summary>
        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (var i = ibStart; i < ibStart + cbSize; i++)
            {
                var bVal = array[i];
                _hash ^= bVal;
                _hash = _hash * _PRIME % _BIG_INTEGER;
            }
        }

        protected override byte[] HashFinal()
        {
            // ToByteArray is little-endian and may return fewer than 32 bytes, or 33 with a sign
            // byte. Padding with zeros and taking 32 fixes the length, and Reverse makes it
            // big-endian. For example, a state of 1 becomes 31 zero bytes followed by 0x01.
            return _hash.ToByteArray().Concat(new byte[32]).Take(32).Reverse().ToArray();
        }

        byte[] IHashAlgorithm.ComputeHash(Stream input)
        {
            return ComputeHash(input);
        }

        byte[] IHashAlgorithm.ComputeHash(byte[] buffer)
        {
            return ComputeHash(buffer);
        }

        byte[] IHashAlgorithm.ComputeHash(byte[] buffer, int offset, int count)
        {
            return ComputeHash(buffer, offset, count);
        }

        void IHashAlgorithm.Clear()
        {
            Clear();
        }
    }
}
