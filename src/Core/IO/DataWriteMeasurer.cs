/*
 * Sizes a serialized message by taking the same sequence of write calls a real writer would
 * receive, but only advancing counters and never storing data. Every public write ends in
 * WriteBits. WriteBits adds to the running bit total and, each time a 32-bit word fills, moves
 * Position forward four bytes; Flush then accounts for the trailing word. Ranged and packed widths
 * come from numBitsNeeded. Byte blocks and strings first pad to a byte boundary. GetState and
 * SetState copy the four counters out and back in, so anything counted after a snapshot can be
 * discarded.
 */
using System;
using System.Linq;
using System.Text;

namespace Neon.Core.IO
{
    /// <summary>
    /// Implements IDataWriter so serialization code can run against it unchanged. The values passed
    /// in are mostly ignored; they matter only for range validation, for choosing a packed or
    /// variable-length width, and for delta change tests.
    /// </summary>
    public class DataWriteMeasurer : IDataWriter
    {
        /// <summary>
        /// Plain copy of the four private counters, with field names mirroring them. Restoring one
        /// with SetState makes the measurer behave exactly as it did when GetState produced it.
        /// </summary>
        public struct MeasureState
        {
            public int _bitsWritten;
            public int _bitIndex;
            public bool _needsFlush;
            public int _pos;
        }

        /// <summary>
        /// Candidate widths tried smallest first by WriteSingle(value, resolution). Seven entries
        /// means a 3-bit index is counted to say which width was chosen.
        /// </summary>
        public static readonly int[] PACKED_FLOAT_RANGE = new int[] { 10, 12, 16, 20, 24, 28, 32 };

        /// <summary>
        /// Default step size for WriteSingleDelta: deltas are counted in multiples of it.
        /// </summary>
        public const float THREE_DIGIT_RESOLUTION = 0.001f;
        public const float FOUR_DIGIT_RESOLUTION = 0.0001f;

        /// <summary>
        /// Static, so every measurer shares this encoder and the scratch buffer below; it is used
        /// only for UTF-8 byte counts.
        /// </summary>
        private static System.Text.Encoding _encoding = new System.Text.UTF8Encoding();
        /// <summary>
        /// Its length sets the string limit: WriteString rejects any encoding of 32768 bytes or
        /// more.
        /// </summary>
        private static byte[] _encodingBuffer = new byte[32768];

        /// <summary>
        /// Total bits counted since the last Reset or SetState; every write adds to it through
        /// WriteBits.
        /// </summary>
        private int _bitsWritten = 0;
        /// <summary>
        /// Bit offset inside the current 32-bit word. It stays between 0 and 31 after each
        /// WriteBits call.
        /// </summary>
        private int _bitIndex = 0;
        /// <summary>
        /// Set by any write and cleared by Flush, so a second Flush with nothing written in between
        /// counts nothing.
        /// </summary>
        private bool _flushNeeded = false;
        /// <summary>
        /// Byte position advanced only in whole 4-byte words, by outputWord.
        /// </summary>
        private int _pos = 0;

        public int BitsWritten { get { return _bitsWritten; } }
        /// <summary>
        /// Truncates, so a partial byte is not counted: 13 bits reports 1 byte.
        /// </summary>
        public int BytesWritten { get { return _bitsWritten / 8; } }

        /// <summary>
        /// Lags BitsWritten: it reflects only completed words, plus the one added by Flush.
        /// </summary>
        public uint Position { get { return (uint)_pos; } }

        /// <summary>
        /// Zeroes all counters so the instance can measure a fresh message.
        /// </summary>
        public void Reset()
        {
            _pos = 0;
            _bitsWritten = 0;
            _bitIndex = 0;
            _flushNeeded = false;
        }

        public void WriteBool(bool value)
        {
            WriteBits(1);
        }

        public void WriteChar(char value)
        {
            WriteBits(16);
        }

        public void WriteByte(byte value)
        {
            WriteBits(8);
        }

        /// <summary>
        /// Width depends only on min and max, never on value. Bounds are still checked so that
        /// measuring fails wherever real writing would.
        /// </summary>
        public void WriteByte(byte value, byte min, byte max)
        {
            if (min >= max)
            {
                throw new ArgumentOutOfRangeException("min");
            }

            if (value < min || value > max)
            {
                throw new ArgumentOutOfRangeException("value");
            }

            // For example, min 0 and max 15 gives floor(log2 15) + 1 = 4 bits.
            var bitsNeeded = numBitsNeeded(min, max);
            WriteBits(bitsNeeded);
        }

        public void WriteSByte(sbyte value)
        {
            WriteBits(8);
        }

        public void WriteInt16(short value)
        {
            WriteBits(16);
        }

        public void WriteUInt16(ushort value)
        {
            WriteBits(16);
        }

        /// <summary>
        /// Counts one sign bit followed by the magnitude as an unsigned varint. Multiplying by -1
        /// promotes to int, so -32768 becomes 32768, which still fits the ushort cast.
        /// </summary>
        public void WriteVarInt16(short value)
        {
            WriteBits(1);
            var absVal = value < 0 ? value * -1 : value;
            WriteVarUInt16((ushort)absVal);
        }

        public void WriteVarUInt16(ushort value)
        {
            // Each pass counts one 8-bit group: a continuation flag plus 7 payload bits. The test
            // uses the value before shifting, so 100 takes 8 bits, 127 takes 16, and 300 takes 16
            // (300 shifts to 2, which stops). The do-while makes 0 cost 8 bits.
            uint hasMore = 0;

            do
            {
                hasMore = value < 127 ? 0u : 1u;
                WriteBits(1);
                WriteBits(7);
                value >>= 7;
            } while (hasMore > 0);
        }

        /// <summary>
        /// Picks a byte count from fixed thresholds without looping. For example, 1000 is above 240
        /// and at most 2287, so two WriteByte calls count 16 bits. Values above 16777215 take 5
        /// bytes. WriteByte does not align, so these bytes can straddle byte boundaries.
        /// </summary>
        public void WritePackedUInt32(uint value)
        {
            /********************
             * Avoiding loops and various calculations for speed
             ********************/

            if (value <= 240)
            {
                WriteByte(0);
            }
            else if (value <= 2287)
            {
                WriteByte(0);
                WriteByte(0);
            }
            else if (value <= 67823)
            {
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
            }
            else if (value <= 16777215)
            {
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
            }
            else
            {
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
            }
        }

        /// <summary>
        /// Same thresholds as the 32-bit form for small values, extended in steps of one byte up to
        /// 9 bytes for values above 72057594037927935.
        /// </summary>
        public void WritePackedUInt64(ulong value)
        {
            if (value <= 240)
            {
                WriteByte(0);
            }
            else if (value <= 2287)
            {
                WriteByte(0);
                WriteByte(0);
            }
            else if (value <= 67823)
            {
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
            }
            else if (value <= 16777215)
            {
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
            }
            else if (value <= 4294967295)
            {
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
            }
            else if (value <= 1099511627775)
            {
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
            }
            else if (value <= 281474976710655)
            {
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
            }
            else if (value <= 72057594037927935)
            {
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
            }
            else
            {
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
                WriteByte(0);
            }
        }

        /// <summary>
        /// Sign bit plus magnitude, as in WriteVarInt16. A value such as -5 counts 1 + 8 bits.
        /// </summary>
        public void WriteVarInt32(int value)
        {
            WriteBits(1);
            var absVal = value < 0 ? value * -1 : value;
            WriteVarUInt32((uint)absVal);
        }

        public void WriteVarUInt32(uint value)
        {
            uint hasMore = 0;

            do
            {
                hasMore = value < 127 ? 0u : 1u;
                WriteBits(1);
                WriteBits(7);
                value >>= 7;
            } while (hasMore > 0);
        }

        public void WriteUInt16(ushort value, ushort min, ushort max)
        {
            if (min >= max)
            {
                throw new ArgumentOutOfRangeException("min");
            }

            if (value < min || value > max)
            {
                throw new ArgumentOutOfRangeException("value");
            }

            var bitsNeeded = numBitsNeeded(min, max);
            WriteBits(bitsNeeded);
        }

        public void WriteInt32(int value)
        {
            WriteBits(32);
        }

        public void WriteInt32(int value, int min, int max)
        {
            if (min >= max)
            {
                throw new ArgumentOutOfRangeException("min");
            }

            if (value < min || value > max)
            {
                throw new ArgumentOutOfRangeException("value");
            }

            var bitsNeeded = numBitsNeeded(min, max);
            WriteBits(bitsNeeded);
        }

        public void WriteUInt32(uint value)
        {
            WriteBits(32);
        }

        /// <summary>
        /// The bounds widen to long before numBitsNeeded, so the full range 0 to uint.MaxValue
        /// still measures 32 bits.
        /// </summary>
        public void WriteUInt32(uint value, uint min, uint max)
        {
            if (min >= max)
            {
                throw new ArgumentOutOfRangeException("min");
            }

            if (value < min || value > max)
            {
                throw new ArgumentOutOfRangeException("value");
            }

            var bitsNeeded = numBitsNeeded(min, max);
            WriteBits(bitsNeeded);
        }

        /// <summary>
        /// Counted as two 32-bit chunks because WriteBits rejects widths above 32.
        /// </summary>
        public void WriteInt64(long value)
        {
            WriteBits(32);
            WriteBits(32);
        }

        public void WriteInt64(long value, long min, long max)
        {
            if (min >= max)
            {
                throw new ArgumentOutOfRangeException("min");
            }

            if (value < min || value > max)
            {
                throw new ArgumentOutOfRangeException("value");
            }

            // A range can need more than 32 bits, so the width is split. For example, min 0 and
            // max 2^40 needs 41 bits, counted as 32 then 9.
            var bitsNeeded = numBitsNeeded(min, max);
            WriteBits(Math.Min(32, (int)bitsNeeded));

            if (bitsNeeded > 32)
            {
                WriteBits(bitsNeeded - 32);
            }
        }

        public void WriteUInt64(ulong value)
        {
            WriteBits(32);
            WriteBits(32);
        }

        /// <summary>
        /// Always 64 bits, counted through WriteUInt64.
        /// </summary>
        public void WriteDouble(double value)
        {
            // 64 bits for now
            WriteUInt64(0);
        }

        public void WriteString(string value)
        {
            // Null and empty strings both count as one 8-bit zero-length varint and no payload.
            if (string.IsNullOrEmpty(value))
            {
                WriteVarUInt32(0);
                return;
            }

            // The length prefix holds UTF-8 bytes, not characters: "héllo" is 5 characters but 6
            // bytes.
            var byteCount = _encoding.GetByteCount(value);

            // 32767 bytes is the largest accepted length.
            if (byteCount >= _encodingBuffer.Length)
            {
                throw new IndexOutOfRangeException(string.Format("String length exceeds the maximum size of {0} bytes", _encodingBuffer.Length));
            }

            WriteVarUInt32((uint)byteCount);
            // The encoded bytes only give a count here, because WriteBytes ignores their contents.
            // The guard below matters because WriteBytes throws on a zero length.
            var encodeCount = _encoding.GetBytes(value, 0, value.Length, _encodingBuffer, 0);

            // We have to measure the get bytes count to make sure we 
            // don't accidentally write an empty byte. It'll cause 
            // subtle syncing errors
            if (encodeCount > 0)
                WriteBytes(_encodingBuffer, encodeCount);
        }

        public void WriteBytes(byte[] value, int length)
        {
            WriteBytes(value, 0, length);
        }

        /// <summary>
        /// Validates the bounds against the array, then pads to a byte boundary and counts 8 bits
        /// per byte. A 6-byte block starting at bit 13 first pads 3 bits, ending at bit 64.
        /// </summary>
        public void WriteBytes(byte[] value, int offset, int length)
        {
            if (length <= 0)
            {
                throw new System.ArgumentOutOfRangeException("length");
            }

            if (offset < 0 || offset >= value.Length)
            {
                throw new ArgumentOutOfRangeException("offset");
            }

            if (offset + length > value.Length)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            AlignToByte();

            for (int i = 0; i < length; ++i)
            {
                WriteByte(0);
            }
        }

        public void WriteSingle(float value)
        {
            WriteBits(32);
        }

        /// <summary>
        /// Chooses its width from PACKED_FLOAT_RANGE, so no min or max is needed.
        /// </summary>
        public void WriteSingle(float value, float resolution)
        {
            WritePackedSingle(value, resolution, PACKED_FLOAT_RANGE);
        }

        public void WriteSingle(float value, float min, float max, float resolution)
        {
            if (resolution <= 0)
            {
                throw new ArgumentException("You must provide a positive value greater than zero for the resolution");
            }

            if (min >= max)
            {
                throw new ArgumentOutOfRangeException("min");
            }

            if (value < min || value > max)
            {
                throw new ArgumentOutOfRangeException(string.Format("value was out of range. min: {0}, max: {1}, value: {2}", min, max, value));
            }

            // The range is measured in resolution steps: min -10, max 10 and resolution 0.01 give
            // 2000 steps, so floor(log2 2000) + 1 = 11 bits.
            float rangeWithResolution = (max - min) / resolution;
            var rangeWithResolutionRounded = (uint)Math.Ceiling(rangeWithResolution);
            var bitsNeededToStoreRange = numBitsNeeded(0, rangeWithResolutionRounded);
            if (bitsNeededToStoreRange > 32)
            {
                throw new ArgumentException(string.Format("The range [{0:F3}, {1:F3}] with a resolution of {2:F5} cannot be stored in 32 bits", min, max, resolution));
            }

            // Caps the step count at 655,350,000, even when it would fit in 32 bits.
            if (rangeWithResolution > 6.5535e+08)
            {
                throw new ArgumentException(string.Format("Cannot store a value in the range [{0:F3}, {1:F3}] with a resolution of {2:F5} due to floating point imprecision", min, max, resolution));
            }

            WriteBits(bitsNeededToStoreRange);
        }

        /// <summary>
        /// Tries each width in order and takes the first whose symmetric range holds |value|. It
        /// counts an index field, a sign bit and the magnitude as a ranged single. If no width
        /// fits, it throws and reports the last width.
        /// </summary>
        public void WritePackedSingle(float value, float resolution, params int[] rangeBits)
        {
            if (rangeBits == null || rangeBits.Length == 0)
            {
                throw new ArgumentException("You must specify a range for this function");
            }

            // Width of the index field: 7 entries give floor(log2 7) + 1 = 3 bits, and a single
            // entry gives 1 bit.
            var rangeBitsIndex = numBitsNeeded(0, rangeBits.Length);
            var absValue = Math.Abs(value);
            for (var i = 0; i < rangeBits.Length; ++i)
            {
                // Entries are validated only when the loop reaches them, so an invalid entry after
                // the matching one is never checked.
                if (rangeBits[i] <= 0 || rangeBits[i] > 32)
                {
                    throw new ArgumentException("Range bits need to be a positive value between 0 and 32");
                }

                // Half of the width's full step range, in value units. At resolution 0.001, width
                // 10 covers 0.5115 and width 12 covers 2.0475. So 1.5 takes the second entry and
                // is measured as a ranged single over 0 to 2.0475, which is 2048 steps.
                var rangeVal = ((1L << rangeBits[i]) - 1L) * resolution * 0.5f;
                if (absValue <= rangeVal)
                {
                    WriteBits(rangeBitsIndex);
                    WriteBits(1);
                    WriteSingle(absValue, 0, rangeVal, resolution);
                    return;
                }
            }

            var lastIndex = rangeBits[rangeBits.Length - 1];
            throw new ArgumentException(string.Format("The value {0}f cannot be stored in {1} bits at a resolution of {2}f", value, lastIndex, resolution));
        }

        /// <summary>
        /// Counts 1 bit when unchanged, or 9 bits when changed.
        /// </summary>
        public void WriteByteDelta(byte baseValue, byte value)
        {
            WriteBool(baseValue != value);

            if (baseValue != value)
            {
                WriteByte(value);
            }
        }

        public void WriteSByteDelta(sbyte baseValue, sbyte value)
        {
            WriteBool(baseValue != value);

            if (baseValue != value)
            {
                WriteSByte(value);
            }
        }

        /// <summary>
        /// Without expectUnchangedValue there is no change flag, so an unchanged value still costs
        /// the 1-bit sign plus an 8-bit zero group. The short cast wraps the difference on
        /// overflow.
        /// </summary>
        public void WriteInt16Delta(short baseValue, short value, bool expectUnchangedValue = false)
        {
            if (expectUnchangedValue)
            {
                WriteBool(baseValue != value);

                if (baseValue != value)
                {
                    WriteVarInt16((short)(value - baseValue));
                }
            }
            else
            {
                WriteVarInt16((short)(value - baseValue));
            }
        }

        /// <summary>
        /// Unsigned differences wrap: base 10 and value 5 gives 65531, which takes three 8-bit
        /// groups (65531, 511, 3).
        /// </summary>
        public void WriteUInt16Delta(ushort baseValue, ushort value, bool expectUnchangedValue = false)
        {
            if (expectUnchangedValue)
            {
                WriteBool(baseValue != value);

                if (baseValue != value)
                {
                    WriteVarUInt16((ushort)(value - baseValue));
                }
            }
            else
            {
                WriteVarUInt16((ushort)(value - baseValue));
            }
        }

        /// <summary>
        /// Compares with string equality, so null versus empty counts as changed and then measures
        /// as an empty string.
        /// </summary>
        public void WriteStringDelta(string baseValue, string value)
        {
            WriteBool(baseValue != value);

            if (baseValue != value)
            {
                WriteString(value);
            }
        }

        /// <summary>
        /// Same layout as the Int16 form: an optional change flag, then a signed varint of the
        /// difference.
        /// </summary>
        public void WriteInt32Delta(int baseValue, int value, bool expectUnchangedValue = false)
        {
            if (expectUnchangedValue)
            {
                if (baseValue == value)
                {
                    WriteBool(false);
                    return;
                }
                else
                {
                    WriteBool(true);
                }
            }

            WriteVarInt32(value - baseValue);
        }

        public void WriteUInt32Delta(uint baseValue, uint value, bool expectUnchangedValue = false)
        {
            if (expectUnchangedValue)
            {
                if (baseValue == value)
                {
                    WriteBool(false);
                    return;
                }
                else
                {
                    WriteBool(true);
                }
            }

            // The difference wraps in the default unchecked context. Base 10 and value 5 gives
            // 4294967291, which takes five groups, or 40 bits.
            WriteVarUInt32(value - baseValue);
        }

        public void WriteSingleDelta(float baseValue, float value, float resolution = THREE_DIGIT_RESOLUTION, bool expectUnchangedValue = false)
        {
            // Only the size of the delta is measured. A change no larger than one resolution step
            // counts as unchanged, but only when the flag is expected.
            var delta = value - baseValue;
            var absDelta = delta < 0 ? delta * -1 : delta;
            if (expectUnchangedValue)
            {
                if (absDelta <= resolution)
                {
                    WriteBool(false);
                    return;
                }
                else
                {
                    WriteBool(true);
                }
            }

            // Sign bit, counted whatever the delta's direction.
            WriteBits(1);
            // Rounds up to whole steps: a 0.25 delta at 0.001 gives 250 steps, which is 16 varint
            // bits. With the change flag that totals 18 bits.
            var delta32 = (uint)Math.Ceiling((absDelta / resolution));
            WriteVarUInt32(delta32);
        }

        public void WriteDoubleDelta(double baseValue, double value)
        {
            // NaN never equals itself, so a NaN base or value always counts as changed and costs
            // 65 bits.
            var hasChanged = baseValue != value;
            WriteBool(hasChanged);

            if (hasChanged)
            {
                WriteDouble(value);
            }
        }

        /// <summary>
        /// The value is ignored; only the width is counted.
        /// </summary>
        public void WriteBits(uint value, int bits)
        {
            WriteBits(bits);
        }

        /// <summary>
        /// Every other method's counting ends here. Widths outside 1 to 32 throw, which is why
        /// 64-bit writes are split.
        /// </summary>
        public void WriteBits(int bits)
        {
            if (bits <= 0 || bits > 32)
            {
                throw new ArgumentOutOfRangeException("bits");
            }

            _bitIndex += bits;
            // Crossing a word boundary completes one word. For example, 30 bits in plus 8 more
            // gives 38, so Position grows by 4 and the offset becomes 6. Because the offset starts
            // below 32 and at most 32 is added, one subtraction is enough.
            if (_bitIndex >= 32)
            {
                outputWord();
                _bitIndex -= 32;
            }

            _bitsWritten += bits;

            _flushNeeded = true;
        }

        public void AlignToByte()
        {
            // it is expected that this is a single subraction operation for most cases
            var diff = _bitsWritten % 8;

            if (diff != 0)
            {
                WriteBits(8 - diff);
            }
        }

        public void Flush()
        {
            if (!_flushNeeded)
            {
                return;
            }

            // Cleared before counting, so repeated calls without new writes leave Position
            // unchanged.
            _flushNeeded = false;

            // if we don't end up writing 32 bits, we need to flush anyway
            if (_bitIndex != 0)
            {
                // Both branches count one more 4-byte word. Only the partial case needs to reset
                // the offset.
                outputWord();
                _bitIndex = 0;
            }
            else
            {
                // we just hit 32 bits all on the nose and we're done
                // so we don't need to write a partial word
                outputWord();
            }
        }

        public MeasureState GetState()
        {
            // Returns a copy; later writes do not change it.
            return new MeasureState()
            {
                _bitsWritten = _bitsWritten,
                _bitIndex = _bitIndex,
                _needsFlush = _flushNeeded,
                _pos = _pos
            };
        }

        /// <summary>
        /// Overwrites all counters, including the pending-flush flag, so a Flush after rewinding
        /// behaves as it did at the snapshot.
        /// </summary>
        public void SetState(MeasureState state)
        {
            _bitsWritten = state._bitsWritten;
            _bitIndex = state._bitIndex;
            _flushNeeded = state._needsFlush;
            _pos = state._pos;
        }

        /// <summary>
        /// Counts one completed 32-bit word as four bytes of position.
        /// </summary>
        private void outputWord()
        {
            _pos += 4;
        }

        /// <summary>
        /// Converts a span to resolution steps, rounding up, then sizes it like an integer range.
        /// For example, 0 to 1 at 0.01 gives 100 steps and 7 bits.
        /// </summary>
        private byte numBitsNeeded(long lowValue, long highValue, float resolution)
        {
            /*********************

            If you happen to be looking this up, this is where
            the n = log_2(max - min + 1) comes from

            *************************/

            uint range = (uint)Math.Ceiling((highValue - lowValue) / resolution);
            return numBitsNeeded(0, range);
        }

        private byte numBitsNeeded(long lowValue, long highValue)
        {
            // The result is floor(log2(high - low)) + 1. For example, 0 to 255 gives 8 bits, 0 to
            // 256 gives 9, and 0 to 1 gives 1. Callers of the ranged writes reject min >= max
            // before this runs.
            return (byte)((int)Math.Floor(Math.Log(highValue - lowValue, 2)) + 1);
        }
    }
}
