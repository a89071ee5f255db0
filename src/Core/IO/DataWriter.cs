/*
 * Packs values bit by bit into a 64-bit scratch register, most significant bit first, and hands
 * each completed 32-bit word to a pooled BufferWriter that does the byte-level output. Every typed
 * write ends in WriteBits, in one of several forms: a fixed width; an offset from a minimum using
 * only the bits the span needs; 7-bit continuation groups; byte-prefixed packed integers; or delta
 * forms that write a change flag or a difference against a base value. Byte arrays, and string
 * bytes after their length prefix, start on a byte boundary. Flush must follow the last write,
 * since up to 31 bits stay in the scratch until a word fills. NumericConversion reinterprets float
 * and double bits as integers so they can be written as plain words.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

using Neon.Core.Utils;

namespace Neon.Core.IO
{
    // Writes a sequence of bits to a byte stream, with packed and quantized encodings for numbers.
    public sealed class DataWriter : IDisposable, IPoolable, IDataWriter
    {
        #region STATIC

        /// <summary>
        /// Bit widths tried in order by WriteSingle(float, float). With seven entries,
        /// WritePackedSingle spends 3 bits on the chosen index, and each entry covers magnitudes up
        /// to (2^bits - 1) * resolution / 2.
        /// </summary>
        public static readonly int[] PACKED_FLOAT_RANGE = new[] { 10, 12, 16, 20, 24, 28, 32 };

        /// <summary>
        /// Resolutions are step sizes, not digit counts; this one is the default step for
        /// WriteSingleDelta.
        /// </summary>
        public const float THREE_DIGIT_RESOLUTION = 0.001f;
        public const float FOUR_DIGIT_RESOLUTION = 0.0001f;
        
        static Encoding _encoding = new UTF8Encoding();
        /// <summary>
        /// Shared by every DataWriter instance. A string's UTF-8 form must therefore stay below
        /// 32768 bytes, and WriteString rejects longer ones.
        /// </summary>
        static byte[] _encodingBuffer = new byte[32768]; //Static buffer for encoding a string to avoid per-write-call memory allocation

        /// <summary>
        /// Retrieves a <see cref="DataWriter"/> instance.
        /// Auto-expanding byte buffer, useful for sending state snapshots.
        /// </summary>
        public static DataWriter Get(ByteBuffer buffer)
        {
            // Takes a pooled DataWriter and attaches a BufferWriter over the given buffer. Dispose
            // releases both, so the instance must not be used afterwards.
            var writer = ObjectPool<DataWriter>.Get();

            var baseWriter = BufferWriter.Get(buffer);
            writer._writer = baseWriter;

            return writer;
        }

        /// <summary>
        /// Retrieves a <see cref="DataWriter"/> instance.
        /// Auto-expanding byte buffer, useful for sending state snapshots.
        /// </summary>
        public static DataWriter Get()
        {
            // Same as the overload above, but the BufferWriter comes from BufferWriter.Get() with
            // no caller-supplied buffer.
            var writer = ObjectPool<DataWriter>.Get();

            var baseWriter = BufferWriter.Get();
            writer._writer = baseWriter;
            
            return writer;
        }

        #endregion

        private BufferWriter _writer;
        
        /// <summary>
        /// Pending bits sit left-aligned from bit 63 downward, and only the top 32 bits are ever
        /// output.
        /// </summary>
        private ulong _scratch;
        /// <summary>
        /// Counts payload bits, including AlignToByte padding but not the zero fill Flush adds;
        /// only Reset sets it back to zero.
        /// </summary>
        private int _bitsWritten; //bits written - number of bits you have actually written
        /// <summary>
        /// Always below 32 after WriteBits returns, because a full word is shifted out as soon as
        /// 32 bits are pending.
        /// </summary>
        private int _bitIndex; //bit index - keeps track of the number of bits that have been stored in the 64bit _scratch

        /// <summary>
        /// Set by every WriteBits and cleared by Flush, so a second Flush with no writes in between
        /// outputs nothing.
        /// </summary>
        private bool _flushNeeded;

        public int BitsWritten { get { return _bitsWritten; } }
        /// <summary>
        /// Rounds down: 13 bits written reports 1 byte.
        /// </summary>
        public int BytesWritten { get { return _bitsWritten / 8; } }
        /// <summary>
        /// Position of the underlying BufferWriter. This class writes to it only in whole 32-bit
        /// words, so bits still in the scratch are not reflected until Flush.
        /// </summary>
        public uint Position { get { return (uint)_writer.Position; } }
        public BufferWriter BaseWriter { get { return _writer; } }

        /// <summary>
        /// Clears the bit state only. The attached BufferWriter and what it already holds are left
        /// as they are, and bits still pending in the scratch are dropped without being output.
        /// </summary>
        public void Reset()
        {
            _bitsWritten = 0;
            _scratch = 0;
            _bitIndex = 0;
            _flushNeeded = false;
        }

        /// <summary>
        /// Disposes the BufferWriter and returns this instance to the pool; bits not yet flushed
        /// are not output.
        /// </summary>
        public void Dispose()
        {
            _writer.Dispose();
            _writer = null;
            
            ObjectPool<DataWriter>.Return(this);
        }

        public void WriteBool(bool value)
        {
            WriteBits(value ? 1u : 0u, 1);
        }

        public void WriteChar(char value)
        {
            // A char is written as its 16-bit UTF-16 code unit.
            WriteBits(value, sizeof(char) * 8);
        }

        public void WriteByte(byte value)
        {
            WriteBits(value, sizeof(byte) * 8);
        }

        /// <summary>
        /// Writes a normalized byte.
        /// </summary>
        public void WriteByte(byte value, byte min, byte max)
        {
            // min must be strictly below max, since an equal pair would ask numBitsNeeded for the
            // log of zero.
            if (min >= max)
                throw new ArgumentOutOfRangeException(nameof(min));
            if (value < min || value > max)
                throw new ArgumentOutOfRangeException(nameof(value));

            // Example: min 10 and max 20 give a span of 10, so 4 bits; value 15 is written as 5 in
            // those 4 bits.
            var numBits = numBitsNeeded(min, max);
            WriteBits((uint)(value - min), numBits);
        }

        public void WriteSByte(sbyte value)
        {
            // The cast keeps the two's-complement pattern and WriteBits masks it to 8 bits, so -1
            // is written as 0xFF.
            WriteBits((uint)value, sizeof(sbyte) * 8);
        }

        public void WriteInt16(short value)
        {
            WriteBits((uint)value, sizeof(short) * 8);
        }

        public void WriteUInt16(ushort value)
        {
            WriteBits(value, sizeof(ushort) * 8);
        }

        /// <summary>
        /// Writes a signed integer using variable-size encoding. Negative values require more space to encode.
        /// </summary>
        public void WriteVarInt16(short value)
        {
            // One sign bit always precedes the magnitude, which WriteVarUInt16 then writes.
            uint isNegative = (value < 0) ? 1u : 0u;
            WriteBits(isNegative, 1);

            // The product is an int, so short.MinValue gives 32768, which still fits the ushort
            // magnitude.
            var v = value < 0 ? value * -1 : value;
            WriteVarUInt16((ushort)v);
        }

        /// <summary>
        /// Writes an unsigned integer using variable-size encoding. A value less than 127 requires 1 byte of space, 2 bytes less than 16384, etc.
        /// </summary>
        public void WriteVarUInt16(ushort value)
        {
            // Each group is one continuation bit followed by the low 7 bits, lowest group first,
            // and groups are bit-packed, not byte-aligned. The test is >= 127, so 127 itself takes
            // two groups. Example: 300 writes flag 1 and 44 (300 & 127), then flag 0 and 2 (300 >>
            // 7), 16 bits in all. A ushort never needs more than three groups.
            uint hasMore = 0;
            do
            {
                // set the next byte flag if we have data remaining
                hasMore = value >= 127u ? 1u : 0u;
                WriteBits(hasMore, 1);

                // write seven bits of the number
                var bits = value & 0x7fu;
                WriteBits(bits, 7);

                // shift the number to get ready for the next seven bits
                value >>= 7;
            }
            while (hasMore > 0);
        }

        public void WritePackedUInt32(uint value)
        {
            // Values up to this are transmitted as a single byte
            const uint maxB1 = 240;
            // Values up to this are transmitted as a byte plus another
            const uint maxB2 = 2287;
            // Every piece goes through WriteByte and so through WriteBits, without alignment. The
            // first byte selects the form: 0..240 is the value itself, 241..248 starts a two-byte
            // value, and 249, 250 and 251 prefix 2, 3 and 4 further bytes.
            if (value <= maxB1)
            {
                WriteByte((byte)value);
            }
            else if (value <= maxB2)
            {
                // Example: 1000 is 760 above the one-byte limit, so 760 / 256 = 2 gives a first
                // byte of 243 and 760 % 256 gives 248. The largest two-byte value, 2287, gives
                // 2047 / 256 = 7 and a first byte of 248, which keeps 249 free as a marker.
                WriteByte( (byte)((value - maxB1) / 256 + maxB1 + 1));
                WriteByte((byte)((value - maxB1) % 256));
            }
            // These values are transmitted with a preceding byte 249, followed by two bytes
            else if (value <= 67823u)
            {
                WriteByte(249);
                // Stores value - 2288, high byte first, so 67823 maps to 65535. The longer forms
                // below store the raw value low byte first.
                WriteByte((byte)((value - maxB2 - 1) / 256));
                WriteByte((byte)((value - maxB2 - 1) % 256));
            }
            // These values and greater are transmitted with a preceding byte 250, followed by three bytes
            else if (value <= 0x00FFFFFFu)
            {
                WriteByte(250);
                WriteByte((byte)(value & 0xFF));
                WriteByte((byte)((value >> 8) & 0xFF));
                WriteByte((byte)((value >> 16) & 0xFF));
            }
            // These values and greater are transmitted with a preceding byte 251, followed by four bytes
            else
            {
                WriteByte(251);
                WriteByte((byte)(value & 0xFF));
                WriteByte((byte)((value >> 8) & 0xFF));
                WriteByte((byte)((value >> 16) & 0xFF));
                WriteByte((byte)((value >> 24) & 0xFF));
            }
        }

        /// <summary>
        /// Same first-byte scheme as WritePackedUInt32, extended with 252, 253, 254 and 255 for 5,
        /// 6, 7 and 8 raw bytes, so any ulong takes at most 9 bytes.
        /// </summary>
        public void WritePackedUInt64(ulong value)
        {
            // Values up to this are transmitted as a single byte
            const ulong maxB1 = 240;
            // Values up to this are transmitted as a byte plus another
            const ulong maxB2 = 2287;
            if (value <= maxB1)
            {
                WriteByte((byte)value);
            }
            else if (value <= maxB2)
            {
                WriteByte((byte)((value - maxB1) / 256 + maxB1 + 1));
                WriteByte((byte)((value - maxB1) % 256));
            }
            // These values are transmitted with a preceding byte 249, followed by two bytes
            else if (value <= 67823ul)
            {
                WriteByte(249);
                WriteByte((byte)((value - maxB2 - 1) / 256));
                WriteByte((byte)((value - maxB2 - 1) % 256));
            }
            // These values and greater are transmitted with a preceding byte 250, followed by three bytes
            else if (value <= 0x00FFFFFFul)
            {
                WriteByte(250);
                WriteByte((byte)(value & 0xFF));
                WriteByte((byte)((value >> 8) & 0xFF));
                WriteByte((byte)((value >> 16) & 0xFF));
            }
            // If can fit in 32 bits, transmitted with a preceding byte 251, followed by four bytes
            else if (value <= 0xFFFFFFFFul)
            {
                WriteByte(251);
                WriteByte((byte)(value & 0xFF));
                WriteByte((byte)((value >> 8) & 0xFF));
                WriteByte((byte)((value >> 16) & 0xFF));
                WriteByte((byte)((value >> 24) & 0xFF));
            }
            // These values and greater are transmitted with a preceding byte 252, followed by five bytes
            else if (value <= 0xFFFFFFFFFFul)
            {
                WriteByte(252);
                WriteByte((byte)(value & 0xFF));
                WriteByte((byte)((value >> 8) & 0xFF));
                WriteByte((byte)((value >> 16) & 0xFF));
                WriteByte((byte)((value >> 24) & 0xFF));
                WriteByte((byte)((value >> 32) & 0xFF));
            }
            // These values and greater are transmitted with a preceding byte 253, followed by six bytes
            else if (value <= 0xFFFFFFFFFFFFul)
            {
                WriteByte(253);
                WriteByte((byte)(value & 0xFF));
                WriteByte((byte)((value >> 8) & 0xFF));
                WriteByte((byte)((value >> 16) & 0xFF));
                WriteByte((byte)((value >> 24) & 0xFF));
                WriteByte((byte)((value >> 32) & 0xFF));
                WriteByte((byte)((value >> 40) & 0xFF));
            }
            // These values and greater are transmitted with a preceding byte 254, followed by seven bytes
            else if (value <= 0xFFFFFFFFFFFFFFul)
            {
                WriteByte(254);
                WriteByte((byte)(value & 0xFF));
                WriteByte((byte)((value >> 8) & 0xFF));
                WriteByte((byte)((value >> 16) & 0xFF));
                WriteByte((byte)((value >> 24) & 0xFF));
                WriteByte((byte)((value >> 32) & 0xFF));
                WriteByte((byte)((value >> 40) & 0xFF));
                WriteByte((byte)((value >> 48) & 0xFF));
            }
            else
            {
                WriteByte(255);
                WriteByte((byte)(value & 0xFF));
                WriteByte((byte)((value >> 8) & 0xFF));
                WriteByte((byte)((value >> 16) & 0xFF));
                WriteByte((byte)((value >> 24) & 0xFF));
                WriteByte((byte)((value >> 32) & 0xFF));
                WriteByte((byte)((value >> 40) & 0xFF));
                WriteByte((byte)((value >> 48) & 0xFF));
                WriteByte((byte)((value >> 56) & 0xFF));
            }
        }

        /// <summary>
        /// Writes a signed integer using variable-size encoding. Negative values require more space to encode.
        /// </summary>
        public void WriteVarInt32(int value)
        {
            uint isNegative = (value < 0) ? 1u : 0u;
            WriteBits(isNegative, 1);

            var v = value < 0 ? value * -1 : value;
            WriteVarUInt32((uint)v);
        }
        
        /// <summary>
        /// Writes an unsigned integer using variable-size encoding. A value less than 127 requires 1 byte of space, 2 bytes less than 16384, etc.
        /// </summary>
        public void WriteVarUInt32(uint value)
        {
            // Same grouping as WriteVarUInt16; a uint needs at most five groups (40 bits), and 127
            // again takes two.
            uint hasMore = 0;
            do
            {
                // set the next byte flag if we have data remaining
                hasMore = value >= 127u ? 1u : 0u;
                WriteBits(hasMore, 1);

                // write seven bits of the number
                var bits = value & 0x7fu;
                WriteBits(bits, 7);

                // shift the number to get ready for the next seven bits
                value >>= 7;
            }
            while (hasMore > 0);
        }

        /// <summary>
        /// Writes a normalized ushort.
        /// </summary>
        public void WriteUInt16(ushort value, ushort min, ushort max)
        {
            if (min >= max)
                throw new ArgumentOutOfRangeException(nameof(min));
            if (value < min || value > max)
                throw new ArgumentOutOfRangeException(nameof(value));

            // Only the offset from min is stored, so a reader needs the same min and max to know
            // the width and restore the value.
            var numBits = numBitsNeeded(min, max);
            WriteBits((uint)(value - min), numBits);
        }

        public void WriteInt32(int value)
        {
            WriteBits((uint)value, sizeof(int) * 8);
        }

        /// <summary>
        /// Writes a normalized integer.
        /// </summary>
        public void WriteInt32(int value, int min, int max)
        {
            if (min >= max)
                throw new ArgumentOutOfRangeException(nameof(min));
            if (value < min || value > max)
                throw new ArgumentOutOfRangeException(nameof(value));

            // Bits are counted on long arguments, so the full int range is a span of 4294967295
            // and needs 32 bits.
            int numBits = numBitsNeeded(min, max);
            uint bits = (uint)(value - min);
            WriteBits(bits, numBits);
        }

        public void WriteUInt32(uint value)
        {
            WriteBits(value, sizeof(uint) * 8);
        }

        /// <summary>
        /// Writes a normalized uint.
        /// </summary>
        public void WriteUInt32(uint value, uint min, uint max)
        {
            if (min >= max)
                throw new ArgumentOutOfRangeException(nameof(min));
            if (value < min || value > max)
                throw new ArgumentOutOfRangeException(nameof(value));

            int numBits = numBitsNeeded(min, max);
            WriteBits(value - min, numBits);
        }

        /// <summary>
        /// Writes a long.
        /// The value is stored in little-endian order.
        /// </summary>
        public void WriteInt64(long value)
        {
            // The low 32-bit half is written first, then the high half, each as a full 32-bit
            // group of bits.
            WriteUInt32((uint)(value & 0x00000000FFFFFFFFL));
            WriteUInt32((uint)(value >> 32));
        }

        /// <summary>
        /// Writes a normalized long.
        /// The value is stored in little-endian order.
        /// </summary>
        public void WriteInt64(long value, long min, long max)
        {
            if (min >= max)
                throw new ArgumentOutOfRangeException(nameof(min));
            if (value < min || value > max)
                throw new ArgumentOutOfRangeException(nameof(value));

            // A span wider than 32 bits is split: the low 32 bits of the offset go first, then the
            // remaining numBits - 32 high bits. Example: a 40-bit span writes 32 bits and then 8.
            var numBits = numBitsNeeded(min, max);
            long bits = value - min;
            WriteBits((uint)(bits & 0x00000000FFFFFFFFL), Math.Min(32, (int)numBits));
            if (numBits > 32)
                WriteBits((uint)(bits >> 32), numBits - 32);
        }

        /// <summary>
        /// Writes an unsigned long.
        /// The value is stored in little-endian order.
        /// </summary>
        public void WriteUInt64(ulong value)
        {
            WriteUInt32((uint)(value & 0x00000000FFFFFFFF));
            WriteUInt32((uint)(value >> 32));
        }

        public void WriteDouble(double value)
        {
            // Writes the raw IEEE 754 bit pattern, so the value is kept exactly, NaN and
            // infinities included.
            ulong val = NumericConversion.ToInt64(value);
            WriteUInt64(val);
        }

        public void WriteString(string value)
        {
            // Null and empty are both written as a zero length and cannot be told apart from it.
            if (string.IsNullOrEmpty(value))
            {
                WriteVarUInt32(0);
                return;
            }

            //Pack the encoded size as a VarInt
            //Check if the string length will fit in our static buffer
            var encodedByteCount = _encoding.GetByteCount(value);
            // The limit is on encoded bytes, not characters, since a non-ASCII character takes two
            // to four UTF-8 bytes. Because the test is >=, exactly 32768 bytes is also rejected.
            if (encodedByteCount >= _encodingBuffer.Length)
                throw new IndexOutOfRangeException($"String length exceeds the maximum size of {_encodingBuffer.Length} bytes");

            //Encode the string length
            WriteVarUInt32((uint)encodedByteCount);

            //Encode the string to our static buffer and write
            var length = _encoding.GetBytes(value, 0, value.Length, _encodingBuffer, 0);
            if(length > 0)
                WriteBytes(_encodingBuffer, length);
        }

        public void WriteBytes(byte[] value, int length)
        {
            WriteBytes(value, 0, length);
        }

        public void WriteBytes(byte[] value, int offset, int length)
        {
            // length must be positive, so a zero-length write throws; WriteString avoids that by
            // skipping the call when its encoded length is 0.
            if (length <= 0)
                throw new ArgumentOutOfRangeException(nameof(length));

            // This also rejects any offset into an empty array.
            if (offset < 0 || offset >= value.Length)
                throw new ArgumentOutOfRangeException(nameof(offset));

            if (offset + length > value.Length)
                throw new ArgumentOutOfRangeException(nameof(length));

            // Padding first makes the payload start on a multiple of 8 in BitsWritten. The bytes
            // themselves still go through WriteBits one at a time.
            AlignToByte();

            for (int i = 0; i < length; ++i)
                WriteByte(value[offset + i]);
        }

        public void WriteSingle(float value)
        {
            // Writes the raw 32-bit IEEE 754 pattern as a full word.
            uint val = NumericConversion.ToInt32(value);
            WriteUInt32(val);
        }

        /// <summary>
        /// Write a float with a signed range applied.
        /// Similar to c# implementation of float.ToString("0.###") where your specifying the number of values past the decimal (precision).
        /// However you can multiply numbers greater than one by using a resolution
        /// For example 0.001f is 3 digits (location 4 and 5 are truncated from the value when reading), 0.0001f is 4 digits (location 5 is truncated), 0.01f is 2 digits (location 3, 4 and 5 are truncated), etc.
        /// </summary>
        public void WriteSingle(float value, float resolution)
        {
            WritePackedSingle(value, resolution, PACKED_FLOAT_RANGE);
        }

        /// <summary>
        /// Writes a normalized float.
        /// </summary>
        public void WriteSingle(float value, float min, float max, float resolution)
        {
            // Resolution is the step size, and the span is divided into ceil(range / resolution)
            // steps.
            if (resolution <= 0)
                throw new ArgumentException("You must provide a positive value greater than zero for the resolution");
            if (min >= max)
                throw new ArgumentOutOfRangeException(nameof(min));
            if (value < min || value > max)
                throw new ArgumentOutOfRangeException(nameof(value));

            float range = max - min;
            float values = range / resolution;

            uint nValues = (uint)Math.Ceiling(values);
            // Example: min 0, max 10 and resolution 0.01 give 1000 steps and 10 bits.
            int numBits = numBitsNeeded(0, nValues);
            if (numBits > 32)
                throw new ArgumentException($"The range [{min:F3}, {max:F3}] with a resolution of {resolution:F5} cannot be stored in 32 bits");
            
            // Step counts above 655350000 are rejected even when they would fit in 32 bits.
            if(values > 65535.0f * 10000.0f)
                throw new ArgumentException($"Cannot store a value in the range [{min:F3}, {max:F3}] with a resolution of {resolution:F5} due to floating point imprecision");

            // The ratio is clamped to [0, 1] and the product is truncated, so values round down to
            // the step below. Example: 3.14159 over [0, 10] at 0.01 gives 314.159, written as 314,
            // and 0.0199 gives 1.99, written as 1.
            uint quantized = (uint)(MathUtils.Clamp((value - min) / range, 0f, 1f) * nValues);
            WriteBits(quantized, numBits);
        }

        /// <summary>
        /// Unlike <see cref="WriteSingle(float, float)"/>, <see cref="WriteSingle(float, float, float, float)"/>,
        /// There is no guarantee you can store the value you need here using this in 32 bits.
        /// Use carefully, and favor one of the fixed write methods if possible, or another packed method that uses the appropriate range.
        /// </summary>
        public void WritePackedSingle(float value, float resolution, params int[] rangeBits)
        {
            // Layout: the index of the first range whose limit covers |value|, in numBitsNeeded(0,
            // rangeBits.Length) bits, then a sign bit, then the magnitude quantized by WriteSingle
            // over [0, limit]. Only the ranges up to the chosen one are validated.
            if(rangeBits == null || rangeBits.Length == 0)
                throw new ArgumentException("You must specify a range for this function");

            const int bitsPerByte = 8;
            int bitsPerRange = numBitsNeeded(0, rangeBits.Length);

            bool isNegative = value < 0;
            float v = Math.Abs(value);

            for (int i = 0; i < rangeBits.Length; ++i)
            {
                if(rangeBits[i] <= 0 || rangeBits[i] > bitsPerByte * 4)
                    throw new ArgumentException("Range bits need to be a positive value between 0 and 32");

                // Halving makes the step count ceil((2^b - 1) / 2) = 2^(b-1), which numBitsNeeded
                // turns into exactly b bits. Example at resolution 0.001: a 10-bit range has limit
                // 0.5115, so 0.3 takes index 0 and 3 + 1 + 10 = 14 bits are written. 2.0 moves on
                // to the 12-bit range, limit 2.0475.
                float max = (((long)1 << rangeBits[i]) - 1) * resolution * 0.5f;
                if (v <= max)
                {
                    WriteBits((uint)i, bitsPerRange);
                    WriteBits(isNegative ? 1u : 0, 1);
                    WriteSingle(v, 0f, max, resolution);
                    return;
                }
            }

            // Reached when |value| is above every range's limit, or is NaN, since every comparison
            // with NaN is false.
            int lastRangeBit = rangeBits[rangeBits.Length - 1];
            throw new ArgumentException($"The value {value}f cannot be stored in {lastRangeBit} bits at a resolution of {resolution}f");
        }

        /// <summary>
        /// One flag bit, then the full value only when it differs: unchanged costs 1 bit, changed
        /// costs 9.
        /// </summary>
        public void WriteByteDelta(byte baseValue, byte value)
        {
            WriteBool(baseValue != value);

            if (baseValue != value)
                WriteByte(value);
        }

        public void WriteSByteDelta(sbyte baseValue, sbyte value)
        {
            WriteBool(baseValue != value);

            if (baseValue != value)
                WriteSByte(value);
        }

        /// <summary>
        /// With expectUnchangedValue, a flag bit is added and the difference is skipped when zero.
        /// Without it, the difference, truncated to 16 bits, is always written: an unchanged value
        /// then costs 9 bits (sign plus one group) instead of 1, and a changed one saves the flag
        /// bit.
        /// </summary>
        public void WriteInt16Delta(short baseValue, short value, bool expectUnchangedValue = false)
        {
            if (expectUnchangedValue)
            {
                WriteBool(baseValue != value);
                if (baseValue != value)
                    WriteVarInt16((short)(value - baseValue));
            }
            else WriteVarInt16((short)(value - baseValue));
        }

        /// <summary>
        /// The ushort difference wraps when value is below baseValue: base 10 and value 5 write
        /// 65531, which takes three groups.
        /// </summary>
        public void WriteUInt16Delta(ushort baseValue, ushort value, bool expectUnchangedValue = false)
        {
            if (expectUnchangedValue)
            {
                WriteBool(baseValue != value);
                if (baseValue != value)
                    WriteVarUInt16((ushort)(value - baseValue));
            }
            else WriteVarUInt16((ushort)(value - baseValue));
        }

        public void WriteStringDelta(string baseValue, string value)
        {
            // String != compares contents, so an equal string built separately writes only the
            // false flag.
            WriteBool(baseValue != value);
            
            if (baseValue != value)
                WriteString(value);
        }

        public void WriteInt32Delta(int baseValue, int value, bool expectUnchangedValue = false)
        {
            // Same scheme as WriteInt16Delta, with the difference written by WriteVarInt32.
            if (expectUnchangedValue)
            {
                //False bool means value is unchanged from base, no further bits will be written
                if (baseValue == value)
                {
                    WriteBool(false);
                    return;
                }

                //True means value is changed, continue to write the delta
                WriteBool(true);
            }

            WriteVarInt32((value - baseValue));
        }

        public void WriteUInt32Delta(uint baseValue, uint value, bool expectUnchangedValue = false)
        {
            if (expectUnchangedValue)
            {
                //False bool means value is unchanged from base, no further bits will be written
                if (baseValue == value)
                {
                    WriteBool(false);
                    return;
                }

                //True means value is changed, continue to write the delta
                WriteBool(true);
            }

            // As with the ushort form, a decrease wraps: base 10 and value 5 write 4294967291,
            // five groups.
            WriteVarUInt32((value - baseValue));
        }

        /// <summary>
        /// Both floats are turned into integers by MathUtils.EncodeFloat at the same resolution,
        /// and only their integer difference is written. The reader therefore needs baseValue and
        /// the same resolution.
        /// </summary>
        public void WriteSingleDelta(float baseValue, float value, float resolution = THREE_DIGIT_RESOLUTION, bool expectUnchangedValue = false)
        {
            //Encode as integers of a certain resolution
            int baseInt = MathUtils.EncodeFloat(baseValue, resolution);
            int valueInt = MathUtils.EncodeFloat(value, resolution);

            WriteInt32Delta(baseInt, valueInt, expectUnchangedValue);
        }

        public void WriteDoubleDelta(double baseValue, double value)
        {
            // NaN compares unequal to everything, so a NaN on either side always writes the full
            // value.
            bool changed = baseValue != value;
            WriteBool(changed);
            if (changed)
                WriteDouble(value);
        }

        public void WriteBits(uint value, int bits)
        {
            if (bits <= 0 || bits > 32)
                throw new ArgumentOutOfRangeException(nameof(bits));

            // The shift is done in 64 bits so that bits == 32 gives a full 0xFFFFFFFF mask; bits
            // of value above the width are discarded.
            uint mask = (uint)((1L << bits) - 1);
            value &= mask;
            // Places the new bits just below those already pending, most significant first.
            // Example: writing 1 in 1 bit and then 5 in 3 bits leaves 1101 in the top four scratch
            // bits, with _bitIndex at 4.
            _scratch |= (ulong)value << (64 - _bitIndex - bits);
            _bitIndex += bits;
            // At most 31 bits were pending before this call, so outputting one word whenever 32 or
            // more are pending is enough.
            if (_bitIndex >= 32)
            {
                outputWord((uint)(_scratch >> 32));
                _scratch <<= 32;
                _bitIndex -= 32;
            }
            _bitsWritten += bits;
            _flushNeeded = true;
        }

        public void AlignToByte()
        {
            // Example: after 13 bits, 3 zero bits are added to reach 16, and the padding counts in
            // BitsWritten.
            int alignment = _bitsWritten % 8;
            if (alignment != 0)
                WriteBits(0, 8 - alignment);
        }

        public void Flush()
        {
            // Outputs the partial word with its unused low bits zero. When nothing is pending but
            // bits were written since the last flush, a zero word is output instead.
            if (!_flushNeeded) return;
            _flushNeeded = false;

            if (_bitIndex != 0)
            {
                outputWord((uint)(_scratch >> 32));
                _scratch = 0;
                _bitIndex = 0;
            }
            else outputWord(0);
        }
        
        /// <summary>
        /// Byte order within the word is whatever BufferWriter.WriteUInt32 uses.
        /// </summary>
        private void outputWord(uint val)
        {
            _writer.WriteUInt32(val);
        }        
   
        /// <summary>
        /// Returns the number of bits necessary to contain a value between lowValue and highValue inclusively
        /// </summary>
        /// <param name="lowValue">The low value of the range</param>
        /// <param name="highValue">The high value of the range</param>
        /// <returns>The number of bits necessary to store the range</returns>        
        private byte numBitsNeeded(long lowValue, long highValue, float resolution)
        {
            // Counts bits for the number of resolution steps in the span: 0 to 10 at 0.5 is 20
            // steps, which needs 5 bits.
            uint range = (uint)(Math.Ceiling((highValue - lowValue) / resolution));
            return numBitsNeeded(0, range);
        }

        /// <summary>
        /// Returns the number of bits necessary to contain values between lowValue and highValue inclusively
        /// </summary>
        /// <param name="lowValue">The low value of the range</param>
        /// <param name="highValue">The high value of the range</param>
        /// <returns>The number of bits necessary to store the range</returns>        
        internal static byte numBitsNeeded(long lowValue, long highValue)
        {
            // floor(log2(span)) + 1 is the bit length of the span: 255 needs 8 bits, 256 needs 9
            // and a span of 1 needs 1. A span of 0 would take the log of zero, which callers avoid
            // by requiring min below max.
            return (byte)(Math.Floor(Math.Log(highValue - lowValue, 2))+1);
        }
    }

    internal static class NumericConversion
    {
        /// <summary>
        /// All four fields share offset 0, so writing one member and reading another reinterprets
        /// the same bits without numeric conversion.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct IntegerFloatUnion
        {
            [FieldOffset(0)]
            public float floatValue;

            [FieldOffset(0)]
            public uint intValue;

            [FieldOffset(0)]
            public double doubleValue;

            [FieldOffset(0)]
            public ulong longValue;
        }

        public static uint IntToUnsigned(int n)
        {
            // ZigZag mapping: 0, -1, 1 and -2 become 0, 1, 2 and 3, so small magnitudes of either
            // sign give small unsigned values. n >> 31 is an arithmetic shift, all ones for
            // negatives.
            return (uint)((n << 1) ^ (n >> 31));
        }

        public static int UnsignedToInt(uint n)
        {
            // Inverse of IntToUnsigned: 3 gives (3 >> 1) ^ -1 = 1 ^ -1 = -2.
            return (int)((n >> 1) ^ -(int)(n & 1));
        }

        public static uint ToInt32(float value)
        {
            IntegerFloatUnion u = new IntegerFloatUnion();
            u.floatValue = value;
            return u.intValue;
        }

        public static ulong ToInt64(double value)
        {
            IntegerFloatUnion u = new IntegerFloatUnion();
            u.doubleValue = value;
            return u.longValue;
        }

        public static float ToSingle(uint value)
        {
            IntegerFloatUnion u = new IntegerFloatUnion();
            u.intValue = value;
            return u.floatValue;
        }

        public static double ToDouble(ulong value)
        {
            IntegerFloatUnion u = new IntegerFloatUnion();
            u.longValue = value;
            return u.doubleValue;
        }
    }
}
