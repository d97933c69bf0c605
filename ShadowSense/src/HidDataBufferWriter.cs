/*
 * Serializes integers, enums, booleans and byte runs into a fixed byte array, with a choice of
 * byte order for multi-byte values. Each Write* method calls the matching Set* at the cursor and
 * then advances it, so a packet is built by calling writes in field order and then reading Data.
 * The enum methods look up the enum's underlying integer type and pass the value to the setter of
 * that width. Every multi-byte setter splits the value by shifting and masking one byte at a time.
 * The state is just the array and the cursor, and the array may be shared with the caller.
 */
using System;
using ShadowSense.Utils;

namespace ShadowSense
{
    /// <summary>
    /// Cursor-based writer over a byte array. Write* methods store at the cursor and advance it;
    /// Set* methods store at an absolute offset and leave the cursor alone. No bounds checks are
    /// made beyond the array's own, so writing past the end throws IndexOutOfRangeException or
    /// ArgumentException.
    /// </summary>
    internal struct HidDataBufferWriter
    {
        /// <summary>
        /// A default-constructed struct has null here, so every write on it throws
        /// NullReferenceException.
        /// </summary>
        private byte[] buffer;
        /// <summary>
        /// Because this is a struct, assigning it or passing it by value copies this cursor but not
        /// the array. Writes through the copy land in the same array while the original's cursor
        /// stays where it was.
        /// </summary>
        private int offset;

        /// <summary>
        /// Wraps the caller's array without copying, so writes are visible to whoever else holds
        /// it.
        /// </summary>
        public HidDataBufferWriter(byte[] buffer)
        {
            this.buffer = buffer;
            this.offset = 0;
        }

        /// <summary>
        /// Allocates a zero-filled buffer, so any byte skipped with SkipBytes stays 0.
        /// </summary>
        public HidDataBufferWriter(int length)
        {
            // A length of 0 gives an empty array, on which every store throws.
            this.buffer = new byte[length];
            this.offset = 0;
        }

        /// <summary>
        /// Returns the whole backing array, not just the bytes written up to Offset.
        /// </summary>
        public byte[] Data => this.buffer;

        /// <summary>
        /// After sequential writes from 0 this equals the number of bytes written; for example
        /// WriteByte then WriteInt32 gives 5. SkipBytes and MoveToOffset break that match.
        /// </summary>
        public int Offset => this.offset;

        /// <summary>
        /// Writes the enum using the width of its underlying type, e.g. a byte-based enum takes 1
        /// byte and an int-based one takes 4. Enums with char or bool underlying types are
        /// rejected.
        /// </summary>
        public void WriteEnum<TEnum>(TEnum value, bool littleEndian = true)
        {
            // Dispatches on the underlying type's name, and Convert turns the boxed enum into that
            // integer type. The byte-order flag matters only above one byte: a ushort-based enum
            // with value 0x0102 is written as 02 01, and the cursor advances by 2.
            switch (Enum.GetUnderlyingType(typeof(TEnum)).Name)
            {
                case "SByte":
                    this.WriteSByte(Convert.ToSByte(value));
                    break;
                case "Byte":
                    this.WriteByte(Convert.ToByte(value));
                    break;
                case "Int16":
                    this.WriteInt16(Convert.ToInt16(value), littleEndian);
                    break;
                case "UInt16":
                    this.WriteUInt16(Convert.ToUInt16(value), littleEndian);
                    break;
                case "Int32":
                    this.WriteInt32(Convert.ToInt32(value), littleEndian);
                    break;
                case "UInt32":
                    this.WriteUInt32(Convert.ToUInt32(value), littleEndian);
                    break;
                case "Int64":
                    this.WriteInt64(Convert.ToInt64(value), littleEndian);
                    break;
                case "UInt64":
                    this.WriteUInt64(Convert.ToUInt64(value), littleEndian);
                    break;
                default:
                    throw new ArgumentException("TEnum");
            }
        }

        /// <summary>
        /// Stores true as 1 and false as 0 in a single byte.
        /// </summary>
        public void WriteBoolean(bool value) => this.SetBoolean(this.offset++, value);

        /// <summary>
        /// The post-increment is evaluated before the store runs. So when the cursor is already
        /// past the end, the single-byte writers throw but still leave the cursor one step further
        /// on.
        /// </summary>
        public void WriteSByte(sbyte value) => this.SetSByte(this.offset++, value);

        public void WriteByte(byte value) => this.SetByte(this.offset++, value);

        public void WriteInt16(short value, bool littleEndian = true)
        {
            // The multi-byte writers store first and advance afterwards, so a store that throws
            // leaves the cursor unchanged.
            this.SetInt16(this.offset, value, littleEndian);
            this.offset += 2;
        }

        public void WriteUInt16(ushort value, bool littleEndian = true)
        {
            this.SetUInt16(this.offset, value, littleEndian);
            this.offset += 2;
        }

        public void WriteInt32(int value, bool littleEndian = true)
        {
            this.SetInt32(this.offset, value, littleEndian);
            this.offset += 4;
        }

        public void WriteUInt32(uint value, bool littleEndian = true)
        {
            this.SetUInt32(this.offset, value, littleEndian);
            this.offset += 4;
        }

        public void WriteInt64(long value, bool littleEndian = true)
        {
            this.SetInt64(this.offset, value, littleEndian);
            this.offset += 8;
        }

        public void WriteUInt64(ulong value, bool littleEndian = true)
        {
            this.SetUInt64(this.offset, value, littleEndian);
            this.offset += 8;
        }

        public void WriteData(byte[] data)
        {
            this.SetData(this.offset, data);
            // Advances by the full array length. If data does not fit after the cursor, Array.Copy
            // throws ArgumentException and the cursor is not moved.
            this.offset += data.Length;
        }

        /// <summary>
        /// Copies from start to the end of data, so the cursor advances by data.Length - start.
        /// </summary>
        public void WriteData(byte[] data, int start)
        {
            this.SetData(this.offset, data, start);
            // A start greater than data.Length makes the count negative, so Array.Copy throws
            // ArgumentOutOfRangeException.
            this.offset += data.Length - start;
        }

        public void WriteData(byte[] data, int start, int length)
        {
            this.SetData(this.offset, data, start, length);
            this.offset += length;
        }

        /// <summary>
        /// Writes byte by byte, so the enumerable's length need not be known up front; an overrun
        /// throws partway, after the earlier bytes are already stored.
        /// </summary>
        public void WriteData(System.Collections.Generic.IEnumerable<byte> dataEnum)
        {
            foreach (byte data in dataEnum)
            {
                this.SetByte(this.offset, data);
                // The cursor advances only after each store succeeds, so on an overrun it is left
                // on the first index that did not fit.
                ++this.offset;
            }
        }

        public void SetEnum<TEnum>(int offset, TEnum value, bool littleEndian = true)
        {
            // Same dispatch as WriteEnum, but at an absolute offset; the cursor is not touched.
            switch (Enum.GetUnderlyingType(typeof(TEnum)).Name)
            {
                case "SByte":
                    this.SetSByte(offset, Convert.ToSByte(value));
                    break;
                case "Byte":
                    this.SetByte(offset, Convert.ToByte(value));
                    break;
                case "Int16":
                    this.SetInt16(offset, Convert.ToInt16(value), littleEndian);
                    break;
                case "UInt16":
                    this.SetUInt16(offset, Convert.ToUInt16(value), littleEndian);
                    break;
                case "Int32":
                    this.SetInt32(offset, Convert.ToInt32(value), littleEndian);
                    break;
                case "UInt32":
                    this.SetUInt32(offset, Convert.ToUInt32(value), littleEndian);
                    break;
                case "Int64":
                    this.SetInt64(offset, Convert.ToInt64(value), littleEndian);
                    break;
                case "UInt64":
                    this.SetUInt64(offset, Convert.ToUInt64(value), littleEndian);
                    break;
                default:
                    throw new ArgumentException("TEnum");
            }
        }

        public void SetBoolean(int offset, bool value) => this.buffer[offset] = value ? (byte)1 : (byte)0;

        public void SetSByte(int offset, sbyte value) => this.buffer[offset] = (byte)value;

        public void SetByte(int offset, byte value) => this.buffer[offset] = value;

        /// <summary>
        /// Little-endian puts the low byte first: 0x1234 is written as 34 12; big-endian gives 12
        /// 34.
        /// </summary>
        public void SetInt16(int offset, short value, bool littleEndian = true)
        {
            if (littleEndian)
            {
                // Casting to uint sign-extends a negative value, but the mask keeps only the
                // wanted byte: -2 (0xFFFE) is written as FE FF little-endian.
                this.buffer[offset + 1] = (byte)((uint)value >> 8 & byte.MaxValue);
                this.buffer[offset] = (byte)((int)value & byte.MaxValue);
            }
            else
            {
                this.buffer[offset] = (byte)((uint)value >> 8 & byte.MaxValue);
                this.buffer[offset + 1] = (byte)((int)value & byte.MaxValue);
            }
        }

        public void SetUInt16(int offset, ushort value, bool littleEndian = true)
        {
            if (littleEndian)
            {
                this.buffer[offset + 1] = (byte)((int)value >> 8 & byte.MaxValue);
                this.buffer[offset] = (byte)((uint)value & byte.MaxValue);
            }
            else
            {
                this.buffer[offset] = (byte)((int)value >> 8 & byte.MaxValue);
                this.buffer[offset + 1] = (byte)((uint)value & byte.MaxValue);
            }
        }

        /// <summary>
        /// Example: 0x11223344 is written as 44 33 22 11 little-endian and as 11 22 33 44
        /// big-endian.
        /// </summary>
        public void SetInt32(int offset, int value, bool littleEndian = true)
        {
            // Every multi-byte setter writes its little-endian branch from the highest index down,
            // so an overrun at the far end throws before any byte is stored. The big-endian branch
            // writes from offset upward and can leave its first bytes stored before it throws.
            if (littleEndian)
            {
                // The arithmetic shift carries the sign of a negative value, and the mask trims it
                // off, so -1 gives FF FF FF FF in either byte order.
                this.buffer[offset + 3] = (byte)(value >> 24 & byte.MaxValue);
                this.buffer[offset + 2] = (byte)(value >> 16 & byte.MaxValue);
                this.buffer[offset + 1] = (byte)(value >> 8 & byte.MaxValue);
                this.buffer[offset] = (byte)(value & byte.MaxValue);
            }
            else
            {
                this.buffer[offset] = (byte)(value >> 24 & byte.MaxValue);
                this.buffer[offset + 1] = (byte)(value >> 16 & byte.MaxValue);
                this.buffer[offset + 2] = (byte)(value >> 8 & byte.MaxValue);
                this.buffer[offset + 3] = (byte)(value & byte.MaxValue);
            }
        }

        public void SetUInt32(int offset, uint value, bool littleEndian = true)
        {
            if (littleEndian)
            {
                this.buffer[offset + 3] = (byte)(value >> 24 & byte.MaxValue);
                this.buffer[offset + 2] = (byte)(value >> 16 & byte.MaxValue);
                this.buffer[offset + 1] = (byte)(value >> 8 & byte.MaxValue);
                this.buffer[offset] = (byte)(value & byte.MaxValue);
            }
            else
            {
                this.buffer[offset] = (byte)(value >> 24 & byte.MaxValue);
                this.buffer[offset + 1] = (byte)(value >> 16 & byte.MaxValue);
                this.buffer[offset + 2] = (byte)(value >> 8 & byte.MaxValue);
                this.buffer[offset + 3] = (byte)(value & byte.MaxValue);
            }
        }

        public void SetInt64(int offset, long value, bool littleEndian = true)
        {
            if (littleEndian)
            {
                // The same pattern over eight bytes: 0x0102030405060708 is written as 08 07 06 05
                // 04 03 02 01 little-endian and 01 02 03 04 05 06 07 08 big-endian.
                this.buffer[offset + 7] = (byte)(value >> 56 & byte.MaxValue);
                this.buffer[offset + 6] = (byte)(value >> 48 & byte.MaxValue);
                this.buffer[offset + 5] = (byte)(value >> 40 & byte.MaxValue);
                this.buffer[offset + 4] = (byte)(value >> 32 & byte.MaxValue);
                this.buffer[offset + 3] = (byte)(value >> 24 & byte.MaxValue);
                this.buffer[offset + 2] = (byte)(value >> 16 & byte.MaxValue);
                this.buffer[offset + 1] = (byte)(value >> 8 & byte.MaxValue);
                this.buffer[offset] = (byte)(value & byte.MaxValue);
            }
            else
            {
                this.buffer[offset] = (byte)(value >> 56 & byte.MaxValue);
                this.buffer[offset + 1] = (byte)(value >> 48 & byte.MaxValue);
                this.buffer[offset + 2] = (byte)(value >> 40 & byte.MaxValue);
                this.buffer[offset + 3] = (byte)(value >> 32 & byte.MaxValue);
                this.buffer[offset + 4] = (byte)(value >> 24 & byte.MaxValue);
                this.buffer[offset + 5] = (byte)(value >> 16 & byte.MaxValue);
                this.buffer[offset + 6] = (byte)(value >> 8 & byte.MaxValue);
                this.buffer[offset + 7] = (byte)(value & byte.MaxValue);
            }
        }

        public void SetUInt64(int offset, ulong value, bool littleEndian = true)
        {
            if (littleEndian)
            {
                this.buffer[offset + 7] = (byte)(value >> 56 & byte.MaxValue);
                this.buffer[offset + 6] = (byte)(value >> 48 & byte.MaxValue);
                this.buffer[offset + 5] = (byte)(value >> 40 & byte.MaxValue);
                this.buffer[offset + 4] = (byte)(value >> 32 & byte.MaxValue);
                this.buffer[offset + 3] = (byte)(value >> 24 & byte.MaxValue);
                this.buffer[offset + 2] = (byte)(value >> 16 & byte.MaxValue);
                this.buffer[offset + 1] = (byte)(value >> 8 & byte.MaxValue);
                this.buffer[offset] = (byte)(value & byte.MaxValue);
            }
            else
            {
                this.buffer[offset] = (byte)(value >> 56 & byte.MaxValue);
                this.buffer[offset + 1] = (byte)(value >> 48 & byte.MaxValue);
                this.buffer[offset + 2] = (byte)(value >> 40 & byte.MaxValue);
                this.buffer[offset + 3] = (byte)(value >> 32 & byte.MaxValue);
                this.buffer[offset + 4] = (byte)(value >> 24 & byte.MaxValue);
                this.buffer[offset + 5] = (byte)(value >> 16 & byte.MaxValue);
                this.buffer[offset + 6] = (byte)(value >> 8 & byte.MaxValue);
                this.buffer[offset + 7] = (byte)(value & byte.MaxValue);
            }
        }

        /// <summary>
        /// Array.Copy checks both ranges before copying, so a run that does not fit after offset
        /// throws ArgumentException with nothing written.
        /// </summary>
        public void SetData(int offset, byte[] data) => Array.Copy(data, 0, this.buffer, offset, data.Length);

        public void SetData(int offset, byte[] data, int start) => Array.Copy(data, start, this.buffer, offset, data.Length - start);

        /// <summary>
        /// start and length index into data, while offset indexes into the buffer.
        /// </summary>
        public void SetData(int offset, byte[] data, int start, int length) => Array.Copy(data, start, this.buffer, offset, length);

        /// <summary>
        /// Leaves the skipped bytes untouched; in a fresh buffer they remain 0.
        /// </summary>
        public void SkipBytes(int count) => this.offset += count;

        /// <summary>
        /// There is no range check here: a position past the end, or a negative one, is accepted,
        /// and only the next store throws.
        /// </summary>
        public void MoveToOffset(int index) => this.offset = index;

        /// <summary>
        /// Shifting the contents invalidates the old position, so the cursor goes back to 0.
        /// </summary>
        public void ShiftUp(int count = 1)
        {
            this.buffer.ShiftUp<byte>(count);
            this.offset = 0;
        }

        /// <summary>
        /// Follows the same cursor rule as ShiftUp: the position returns to 0.
        /// </summary>
        public void ShiftDown(int count = 1)
        {
            this.buffer.ShiftDown<byte>(count);
            this.offset = 0;
        }

        public void Clear()
        {
            // Zeros the whole array, including bytes beyond Offset, and any other holder of the
            // array sees the zeros. Reset, by contrast, only rewinds.
            Array.Clear(this.buffer, 0, this.buffer.Length);
            this.offset = 0;
        }

        /// <summary>
        /// Only rewinds the cursor; the buffer contents are kept.
        /// </summary>
        public void Reset() => this.offset = 0;
    }
}
