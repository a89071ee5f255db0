using System;

using Neon.Core.Utils;

namespace Neon.Core.IO
{
    // Byte-level output under DataWriter: appends 32-bit words to a ByteBuffer, most significant byte first.
    public sealed class BufferWriter : IDisposable, IPoolable
    {
        /// <summary>
        /// Retrieves a <see cref="BufferWriter"/> over a pooled <see cref="ByteBuffer"/> that Dispose returns with it.
        /// </summary>
        public static BufferWriter Get()
        {
            var writer = ObjectPool<BufferWriter>.Get();
            writer._buffer = ByteBuffer.Get();
            writer._ownsBuffer = true;
            return writer;
        }

        /// <summary>
        /// Retrieves a <see cref="BufferWriter"/> appending to the caller's buffer, which Dispose leaves alone.
        /// </summary>
        public static BufferWriter Get(ByteBuffer buffer)
        {
            var writer = ObjectPool<BufferWriter>.Get();
            writer._buffer = buffer;
            writer._ownsBuffer = false;
            return writer;
        }

        private ByteBuffer _buffer;
        private bool _ownsBuffer;

        public ByteBuffer InternalBuffer { get { return _buffer; } }
        public int BufferLength { get { return _buffer.Length; } }
        public int Position { get { return _buffer.Length; } }

        public void WriteUInt32(uint value)
        {
            _buffer.AppendByte((byte)(value >> 24));
            _buffer.AppendByte((byte)(value >> 16));
            _buffer.AppendByte((byte)(value >> 8));
            _buffer.AppendByte((byte)value);
        }

        public void Reset()
        {
            _buffer = null;
            _ownsBuffer = false;
        }

        public void Dispose()
        {
            if (_ownsBuffer)
                _buffer.Dispose();
            ObjectPool<BufferWriter>.Return(this);
        }
    }
}
