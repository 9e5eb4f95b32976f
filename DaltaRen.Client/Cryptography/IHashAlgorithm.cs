/*
 * Declares a disposable hash algorithm that can hash a stream, a whole buffer or a buffer slice in
 * one call. It can also take input in pieces through TransformBlock and then TransformFinalBlock.
 * The size and capability properties describe how blocks may be fed.
 */
using System;
using System.IO;


namespace DaltaRen.Client.Cryptography
{
    internal interface IHashAlgorithm : IDisposable
    {
        int HashSize { get; }

        byte[] Hash { get; }

        int InputBlockSize { get; }

        int OutputBlockSize { get; }

        bool CanTransformMultipleBlocks { get; }

        bool CanReuseTransform { get; }


        void Initialize();


        byte[] ComputeHash(Stream inputStream);

        byte[] ComputeHash(byte[] buffer);

        byte[] ComputeHash(byte[] buffer, int offset, int count);

        
        int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset);

        byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount);
        
        void Clear();
    }
}
