/*
 * Declares a bit-oriented writer: raw bit writes, fixed-size primitives, range-limited overloads
 * taking min and max, delta overloads that take a base value before the new value, variable-length
 * and packed integers, and strings. Position, BitsWritten and BytesWritten report progress, while
 * AlignToByte, Flush and Reset control the bit cursor. GameClient calls Flush before reading the
 * buffer length, so partial bits are counted in what it sends.
 */
namespace Neon.Core.IO
{
    public interface IDataWriter
    {
        uint Position { get; }
        int BitsWritten { get; }

        /// <summary>
        /// Total bytes written. Includes any unfinalized bits.
        /// </summary>
        int BytesWritten { get; }

        void AlignToByte();

        /// <summary>
        /// Finalizes any partially written bits and moves to the next byte.
        /// </summary>
        void Flush();

        /// <summary>
        /// Reset the writer to its initial position and bit state.
        /// This does not clear any previously written data. Further writes will overwrite existing data.
        /// </summary>
        void Reset();

        /// <summary>
        /// The caller chooses the bit count, so the reading side must use the same width to get the
        /// value back.
        /// </summary>
        void WriteBits(uint value, int bits);
        void WriteBool(bool value);
        void WriteByte(byte value);
        void WriteByteDelta(byte baseValue, byte value);
        /// <summary>
        /// Range overloads give min and max after the value; both ends need the same bounds for the
        /// encoding to match.
        /// </summary>
        void WriteByte(byte value, byte min, byte max);
        void WriteBytes(byte[] value, int length);
        void WriteBytes(byte[] value, int offset, int length);
        void WriteChar(char value);
        void WriteDouble(double value);
        void WriteDoubleDelta(double baseValue, double value);
        void WriteInt16(short value);
        void WriteInt16Delta(short baseValue, short value, bool expectUnchangedValue = false);
        void WriteInt32(int value);
        void WriteInt32(int value, int min, int max);
        void WriteInt32Delta(int baseValue, int value, bool expectUnchangedValue = false);
        void WriteInt64(long value);
        void WriteInt64(long value, long min, long max);
        /// <summary>
        /// rangeBits is a params array, so any number of bit widths can follow the resolution.
        /// </summary>
        void WritePackedSingle(float value, float resolution, params int[] rangeBits);
        void WritePackedUInt32(uint value);
        void WritePackedUInt64(ulong value);
        void WriteSByte(sbyte value);
        void WriteSByteDelta(sbyte baseValue, sbyte value);
        void WriteSingle(float value);
        void WriteSingle(float value, float resolution);
        void WriteSingle(float value, float min, float max, float resolution);
        /// <summary>
        /// Defaults to a resolution of 0.001 and to not expecting an unchanged value.
        /// </summary>
        void WriteSingleDelta(float baseValue, float value, float resolution = 0.001f, bool expectUnchangedValue = false);
        void WriteString(string value);
        void WriteStringDelta(string baseValue, string value);
        void WriteUInt16(ushort value);
        void WriteUInt16Delta(ushort baseValue, ushort value, bool expectUnchangedValue = false);
        void WriteUInt16(ushort value, ushort min, ushort max);
        void WriteUInt32(uint value);
        void WriteUInt32(uint value, uint min, uint max);
        void WriteUInt32Delta(uint baseValue, uint value, bool expectUnchangedValue = false);
        void WriteUInt64(ulong value);
        void WriteVarInt16(short value);
        void WriteVarInt32(int value);
        void WriteVarUInt16(ushort value);
        void WriteVarUInt32(uint value);
    }
}
