/*
 * The reverse of DataWriter: takes 32-bit words, most significant byte first, into the top of a
 * 64-bit scratch and hands out bits most significant first. A trailing partial word reads as if
 * zero-padded, as Flush pads it. Byte arrays and string bytes start on a byte boundary, as written.
 */
using System;
using System.IO;
using System.Text;

using Neon.Core.Utils;

namespace Neon.Core.IO
{
    // Reads back what a DataWriter wrote, value for value.
    public sealed class DataReader : IDisposable, IPoolable
    {
        /// <summary>
        /// A saved read position; SetState returns the reader to it.
        /// </summary>
        public struct ReaderState
        {
            internal ulong Scratch;
            internal int ScratchBits;
            internal int BitsRead;
            internal int Position;
        }

        static Encoding _encoding = new UTF8Encoding();

        /// <summary>
        /// Retrieves a pooled <see cref="DataReader"/> over the first size bytes of data.
        /// </summary>
        public static DataReader Get(byte[] data, int size)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (size < 0 || size > data.Length) throw new ArgumentOutOfRangeException(nameof(size));

            var reader = ObjectPool<DataReader>.Get();
            reader._data = data;
            reader._size = size;
            return reader;
        }

        /// <summary>
        /// Retrieves a pooled <see cref="DataReader"/> over a buffer's contents; the buffer stays the caller's.
        /// </summary>
        public static DataReader Get(ByteBuffer buffer)
        {
            return Get(buffer.InternalBuffer, buffer.Length);
        }

        private byte[] _data;
        private int _size;
        private ReaderState _state;

        public ReaderState GetState() { return _state; }
        public void SetState(ReaderState state) { _state = state; }

        public void Reset()
        {
            _data = null;
            _size = 0;
            _state = default(ReaderState);
        }

        public void Dispose()
        {
            ObjectPool<DataReader>.Return(this);
        }

        public uint ReadBits(int bits)
        {
            if (bits <= 0 || bits > 32)
                throw new ArgumentOutOfRangeException(nameof(bits));

            if (_state.ScratchBits < bits)
            {
                if (_state.Position >= _size)
                    throw new EndOfStreamException("Read past the end of the data");

                uint word = 0;
                for (int i = 0; i < 4; i++, _state.Position++)
                    word = (word << 8) | (_state.Position < _size ? _data[_state.Position] : 0u);
                _state.Scratch |= (ulong)word << (32 - _state.ScratchBits);
                _state.ScratchBits += 32;
            }

            uint value = (uint)(_state.Scratch >> (64 - bits));
            _state.Scratch <<= bits;
            _state.ScratchBits -= bits;
            _state.BitsRead += bits;
            return value;
        }

        public void AlignToByte()
        {
            int alignment = _state.BitsRead % 8;
            if (alignment != 0)
                ReadBits(8 - alignment);
        }

        public bool ReadBool()
        {
            return ReadBits(1) == 1;
        }

        public byte ReadByte()
        {
            return (byte)ReadBits(8);
        }

        public void ReadBytes(byte[] value, int length)
        {
            AlignToByte();
            for (int i = 0; i < length; ++i)
                value[i] = ReadByte();
        }

        public ushort ReadUInt16()
        {
            return (ushort)ReadBits(16);
        }

        public uint ReadUInt32()
        {
            return ReadBits(32);
        }

        public double ReadDouble()
        {
            ulong low = ReadUInt32();
            ulong high = ReadUInt32();
            return NumericConversion.ToDouble(low | (high << 32));
        }

        public float ReadSingle()
        {
            return NumericConversion.ToSingle(ReadUInt32());
        }

        /// <summary>
        /// Reads a float written by <see cref="DataWriter.WriteSingle(float, float)"/> with the same resolution.
        /// </summary>
        public float ReadSingle(float resolution)
        {
            int[] rangeBits = DataWriter.PACKED_FLOAT_RANGE;
            int index = (int)ReadBits(DataWriter.numBitsNeeded(0, rangeBits.Length));
            bool isNegative = ReadBool();

            float max = (((long)1 << rangeBits[index]) - 1) * resolution * 0.5f;
            uint nValues = (uint)Math.Ceiling(max / resolution);
            uint quantized = ReadBits(DataWriter.numBitsNeeded(0, nValues));
            float value = (float)quantized / nValues * max;
            return isNegative ? -value : value;
        }

        public string ReadString()
        {
            int length = (int)ReadVarUInt32();
            if (length == 0)
                return string.Empty;

            var bytes = new byte[length];
            ReadBytes(bytes, length);
            return _encoding.GetString(bytes, 0, length);
        }

        public short ReadVarInt16()
        {
            bool isNegative = ReadBool();
            int v = (ushort)ReadVarUInt32();
            return (short)(isNegative ? -v : v);
        }

        public int ReadVarInt32()
        {
            bool isNegative = ReadBool();
            int v = (int)ReadVarUInt32();
            return isNegative ? -v : v;
        }

        /// <summary>
        /// Reads the value written by <see cref="DataWriter.WriteInt32Delta(int, int, bool)"/> against the same base.
        /// </summary>
        public int ReadInt32Delta(int baseValue, bool expectUnchangedValue = false)
        {
            if (expectUnchangedValue && !ReadBool())
                return baseValue;
            return baseValue + ReadVarInt32();
        }

        // Continuation bit then 7 bits per group, lowest group first, as WriteVarUInt16/32 write them.
        private uint ReadVarUInt32()
        {
            uint value = 0;
            int shift = 0;
            bool hasMore;
            do
            {
                hasMore = ReadBool();
                value |= ReadBits(7) << shift;
                shift += 7;
            }
            while (hasMore);
            return value;
        }
    }
}
