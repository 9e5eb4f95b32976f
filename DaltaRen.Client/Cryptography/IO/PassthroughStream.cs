/*
 * Wraps another stream and hands each read, write, seek, length and flush call straight to it.
 * Dispose is not overridden, so disposing this wrapper leaves the wrapped stream open for its
 * owner to close.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DaltaRen.Client.Cryptography.IO
{
    /// <summary>
    /// A passthrough stream that forwards every call to the wrapped stream.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    internal sealed class PassthroughStream : Stream
    {
        /// <summary>
        /// The wrapped stream, fixed at construction and never null. The wrapper does not own it.
        /// </summary>
        private readonly Stream _stream;

        public PassthroughStream(Stream stream)
        {
            // Fails fast on null, so no forwarding member needs its own null check.
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        public override bool CanRead => _stream.CanRead;

        public override bool CanSeek => _stream.CanSeek;

        public override bool CanWrite => _stream.CanWrite;

        public override long Length => _stream.Length;

        public override long Position { get => _stream.Position; set => _stream.Position = value; }

        public override void Flush() => _stream.Flush();

        public override long Seek(long offset, SeekOrigin origin)
            => _stream.Seek(offset, origin);

        public override void SetLength(long value) => _stream.SetLength(value);

        /// <summary>
        /// Returns whatever count the wrapped stream reports, including 0 at its end.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
            => _stream.Read(buffer, offset, count);

        public override void Write(byte[] buffer, int offset, int count)
            => _stream.Write(buffer, offset, count);
    }
}
