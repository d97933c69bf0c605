/*
 * Decodes a byte array received from the device, either in sequence or at chosen positions. Read
 * methods decode at the current offset and advance it by the width consumed, while Get methods
 * take an explicit offset and leave the cursor alone; each Read method is built on its Get
 * counterpart. Multi-byte integers default to little-endian. Enums are decoded by reading an
 * integer of the enum's underlying width and converting it with Enum.Parse. Because the type is a
 * struct, a copy gets its own cursor but shares the array, so advances made on a copy are not seen
 * by the original.
 */
using System;
using SelbeVio.Utils;

namespace SelbeVio
{
    internal struct DataBufferReader
    {
        /// <summary>
        /// The array is held by reference, not copied, so Clear zeroes it for every holder.
        /// </summary>
        private byte[] buffer;
        /// <summary>
        /// Index of the next byte a Read method will consume. Nothing bounds it, so reading past
        /// the end throws IndexOutOfRangeException from the array access.
        /// </summary>
        private int offset;

        public DataBufferReader(byte[] buf)
        {
            buffer = buf;
            offset = 0;
        }

        public byte[] Data { get { return buffer; } }

        public int Offset { get { return offset; } }

        /// <summary>
        /// Chooses the read width from the name of the enum's underlying type, formats the number
        /// as text and parses it back into TEnum. A value that names no member still converts,
        /// because Enum.Parse accepts numeric strings. For example, with a Byte-based enum and a
        /// next byte of 0x03, the result is (TEnum)3 and the offset grows by 1. A non-enum type
        /// makes GetUnderlyingType throw, and an underlying type outside the eight cases throws
        /// ArgumentException.
        /// </summary>
        public TEnum ReadEnum<TEnum>(bool littleEndian = true)
        {
            Type type = typeof(TEnum);
            object value;

            switch (Enum.GetUnderlyingType(type).Name)
            {
                case "SByte":
                    value = ReadSByte();
                    break;
                case "Byte":
                    value = ReadByte();
                    break;
                case "Int16":
                    value = ReadInt16(littleEndian);
                    break;
                case "UInt16":
                    value = ReadUInt16(littleEndian);
                    break;
                case "Int32":
                    value = ReadInt32(littleEndian);
                    break;
                case "UInt32":
                    value = ReadUInt32(littleEndian);
                    break;
                case "Int64":
                    value = ReadInt64(littleEndian);
                    break;
                case "UInt64":
                    value = ReadUInt64(littleEndian);
                    break;
                default:
                    throw new ArgumentException("TEnum");
            }

            return (TEnum)Enum.Parse(type, value.ToString());
        }

        /// <summary>
        /// Peeks the value at the current offset, then advances by its width whether or not the
        /// conversion succeeds, so a failed conversion still leaves the cursor after the field.
        /// Failures reading the buffer itself are not caught.
        /// </summary>
        public bool TryReadEnum<TEnum>(out TEnum val, bool littleEndian = true)
        {
            Type type = typeof(TEnum);
            object value;
            int size;

            switch (Enum.GetUnderlyingType(type).Name)
            {
                case "SByte":
                    value = GetSByte(offset);
                    size = 1;
                    break;
                case "Byte":
                    value = GetByte(offset);
                    size = 1;
                    break;
                case "Int16":
                    value = GetInt16(offset, littleEndian);
                    size = 2;
                    break;
                case "UInt16":
                    value = GetUInt16(offset, littleEndian);
                    size = 2;
                    break;
                case "Int32":
                    value = GetInt32(offset, littleEndian);
                    size = 4;
                    break;
                case "UInt32":
                    value = GetUInt32(offset, littleEndian);
                    size = 4;
                    break;
                case "Int64":
                    value = GetInt64(offset, littleEndian);
                    size = 8;
                    break;
                case "UInt64":
                    value = GetUInt64(offset, littleEndian);
                    size = 8;
                    break;
                default:
                    throw new ArgumentException("TEnum");
            }

            try
            {
                val = (TEnum)Enum.Parse(type, value.ToString());
                offset += size;
                return true;
            }
            catch (ArgumentException)
            {
                val = default(TEnum);
                offset += size;
                return false;
            }
            catch (OverflowException)
            {
                val = default(TEnum);
                offset += size;
                return false;
            }
        }

        public bool ReadBoolean()
        {
            // Any nonzero byte reads as true, because that is how Convert.ToBoolean treats a byte.
            return GetBoolean(offset++);
        }

        public byte ReadByte()
        {
            return GetByte(offset++);
        }

        public sbyte ReadSByte()
        {
            return GetSByte(offset++);
        }

        public short ReadInt16(bool littleEndian = true)
        {
            short ret = GetInt16(offset, littleEndian);
            offset += 2;
            return ret;
        }

        public ushort ReadUInt16(bool littleEndian = true)
        {
            ushort ret = GetUInt16(offset, littleEndian);
            offset += 2;
            return ret;
        }

        public int ReadInt32(bool littleEndian = true)
        {
            int ret = GetInt32(offset, littleEndian);
            offset += 4;
            return ret;
        }

        public uint ReadUInt32(bool littleEndian = true)
        {
            uint ret = GetUInt32(offset, littleEndian);
            offset += 4;
            return ret;
        }

        public long ReadInt64(bool littleEndian = true)
        {
            long ret = GetInt64(offset, littleEndian);
            offset += 8;
            return ret;
        }

        public ulong ReadUInt64(bool littleEndian = true)
        {
            ulong ret = GetUInt64(offset, littleEndian);
            offset += 8;
            return ret;
        }

		/// <summary>
		/// Takes every remaining byte, so the cursor ends at the buffer length.
		/// </summary>
		public byte[] ReadData()
		{
			byte[] ret = GetData(offset);
			offset += ret.Length;
			return ret;
		}

		/// <summary>
		/// Advances by the number of bytes actually copied, which GetData may clamp below length.
		/// </summary>
		public byte[] ReadData(int length)
		{
			byte[] ret = GetData(offset, length);
			offset += ret.Length;
			return ret;
		}

		/// <summary>
		/// Same decoding as ReadEnum, but at the given offset and without moving the cursor. The
		/// offset parameter hides the field inside this method.
		/// </summary>
		public TEnum GetEnum<TEnum>(int offset, bool littleEndian = true)
        {
            Type type = typeof(TEnum);
            object value;

            switch (Enum.GetUnderlyingType(type).Name)
            {
                case "SByte":
                    value = GetSByte(offset);
                    break;
                case "Byte":
                    value = GetByte(offset);
                    break;
                case "Int16":
                    value = GetInt16(offset, littleEndian);
                    break;
                case "UInt16":
                    value = GetUInt16(offset, littleEndian);
                    break;
                case "Int32":
                    value = GetInt32(offset, littleEndian);
                    break;
                case "UInt32":
                    value = GetUInt32(offset, littleEndian);
                    break;
                case "Int64":
                    value = GetInt64(offset, littleEndian);
                    break;
                case "UInt64":
                    value = GetUInt64(offset, littleEndian);
                    break;
                default:
                    throw new ArgumentException("TEnum");
            }

            return (TEnum)Enum.Parse(type, value.ToString());
        }

        /// <summary>
        /// Counterpart of TryReadEnum that does not move the cursor, so a failure needs no
        /// realignment.
        /// </summary>
        public bool TryGetEnum<TEnum>(int offset, out TEnum val, bool littleEndian = true)
        {
            Type type = typeof(TEnum);
            object value;

            switch (Enum.GetUnderlyingType(type).Name)
            {
                case "SByte":
                    value = GetSByte(offset);
                    break;
                case "Byte":
                    value = GetByte(offset);
                    break;
                case "Int16":
                    value = GetInt16(offset, littleEndian);
                    break;
                case "UInt16":
                    value = GetUInt16(offset, littleEndian);
                    break;
                case "Int32":
                    value = GetInt32(offset, littleEndian);
                    break;
                case "UInt32":
                    value = GetUInt32(offset, littleEndian);
                    break;
                case "Int64":
                    value = GetInt64(offset, littleEndian);
                    break;
                case "UInt64":
                    value = GetUInt64(offset, littleEndian);
                    break;
                default:
                    throw new ArgumentException("TEnum");
            }

            try
            {
                val = (TEnum)Enum.Parse(type, value.ToString());
                return true;
            }
            catch (ArgumentException)
            {
                val = default(TEnum);
                return false;
            }
            catch (OverflowException)
            {
                val = default(TEnum);
                return false;
            }
        }

        public bool GetBoolean(int offset)
        {
            return Convert.ToBoolean(buffer[offset]);
        }

        public sbyte GetSByte(int offset)
        {
            return (sbyte)buffer[offset];
        }

        public byte GetByte(int offset)
        {
            return buffer[offset];
        }

        /// <summary>
        /// Builds the value from two bytes by shifting. For example, bytes 0x34, 0x12 give 0x1234
        /// little-endian and 0x3412 big-endian. The cast to short keeps the bit pattern, so 0xFF,
        /// 0xFF gives -1.
        /// </summary>
        public short GetInt16(int offset, bool littleEndian = true)
        {
            if (littleEndian)
            {
                return (short)(((int)buffer[offset + 1] << 8) | (int)buffer[offset]);
            }
            else
            {
                return (short)(((int)buffer[offset] << 8) | (int)buffer[offset + 1]);
            }
        }

        public ushort GetUInt16(int offset, bool littleEndian = true)
        {
            if (littleEndian)
            {
                return (ushort)(((int)buffer[offset + 1] << 8) | (int)buffer[offset]);
            }
            else
            {
                return (ushort)(((int)buffer[offset] << 8) | (int)buffer[offset + 1]);
            }
        }

        /// <summary>
        /// Each byte is widened before shifting, so the top byte lands in bits 24 to 31 and can
        /// make the result negative.
        /// </summary>
        public int GetInt32(int offset, bool littleEndian = true)
        {
            if (littleEndian)
            {
                return ((int)buffer[offset + 3] << 24) | ((int)buffer[offset + 2] << 16) | ((int)buffer[offset + 1] << 8) | (int)buffer[offset];
            }
            else
            {
                return ((int)buffer[offset] << 24) | ((int)buffer[offset + 1] << 16) | ((int)buffer[offset + 2] << 8) | (int)buffer[offset + 3];
            }
        }

        public uint GetUInt32(int offset, bool littleEndian = true)
        {
            if (littleEndian)
            {
                return ((uint)buffer[offset + 3] << 24) | ((uint)buffer[offset + 2] << 16) | ((uint)buffer[offset + 1] << 8) | (uint)buffer[offset];
            }
            else
            {
                return ((uint)buffer[offset] << 24) | ((uint)buffer[offset + 1] << 16) | ((uint)buffer[offset + 2] << 8) | (uint)buffer[offset + 3];
            }
        }

        /// <summary>
        /// Bytes are widened to long before shifting. An int-promoted byte would have its shift
        /// count taken modulo 32, so a shift by 56 would become a shift by 24.
        /// </summary>
        public long GetInt64(int offset, bool littleEndian = true)
        {
            if (littleEndian)
            {
                return ((long)buffer[offset + 7] << 56) | ((long)buffer[offset + 6] << 48) | ((long)buffer[offset + 5] << 40) | ((long)buffer[offset + 4] << 32) |
                    ((long)buffer[offset + 3] << 24) | ((long)buffer[offset + 2] << 16) | ((long)buffer[offset + 1] << 8) | (long)buffer[offset];
            }
            else
            {
                return ((long)buffer[offset] << 56) | ((long)buffer[offset + 1] << 48) | ((long)buffer[offset + 2] << 40) | ((long)buffer[offset + 3] << 32) |
                    ((long)buffer[offset + 4] << 24) | ((long)buffer[offset + 5] << 16) | ((long)buffer[offset + 6] << 8) | (long)buffer[offset + 7];
            }
        }

        public ulong GetUInt64(int offset, bool littleEndian = true)
        {
            if (littleEndian)
            {
                return ((ulong)buffer[offset + 7] << 56) | ((ulong)buffer[offset + 6] << 48) | ((ulong)buffer[offset + 5] << 40) | ((ulong)buffer[offset + 4] << 32) |
                    ((ulong)buffer[offset + 3] << 24) | ((ulong)buffer[offset + 2] << 16) | ((ulong)buffer[offset + 1] << 8) | (ulong)buffer[offset];
            }
            else
            {
                return ((ulong)buffer[offset] << 56) | ((ulong)buffer[offset + 1] << 48) | ((ulong)buffer[offset + 2] << 40) | ((ulong)buffer[offset + 3] << 32) |
                    ((ulong)buffer[offset + 4] << 24) | ((ulong)buffer[offset + 5] << 16) | ((ulong)buffer[offset + 6] << 8) | (ulong)buffer[offset + 7];
            }
        }

        /// <summary>
        /// Copies from offset to the end. An offset equal to the buffer length gives an empty
        /// array.
        /// </summary>
        public byte[] GetData(int offset)
        {
            byte[] ret = new byte[buffer.Length - offset];
            Array.Copy(buffer, offset, ret, 0, buffer.Length - offset);
            return ret;
        }

        public byte[] GetData(int offset, int length)
        {
            // Clamps the length to the bytes that remain. For example, a 10-byte buffer at offset
            // 4 with length 54 returns 6 bytes.
            length = Math.Min(length, buffer.Length - offset);
            byte[] ret = new byte[length];
            Array.Copy(buffer, offset, ret, 0, length);
            return ret;
        }

        /// <summary>
        /// Does no bounds check, so a later read fails if the cursor has passed the end.
        /// </summary>
        public void SkipBytes(int count)
        {
            offset += count;
        }

        public void MoveToOffset(int index)
        {
            offset = index;
        }

        /// <summary>
        /// After the ShiftUp extension runs on the array, the cursor restarts at 0 rather than
        /// keeping its old position.
        /// </summary>
        public void ShiftUp(int count = 1)
        {
            buffer.ShiftUp(count);
            offset = 0;
        }

        public void ShiftDown(int count = 1)
        {
            buffer.ShiftDown(count);
            offset = 0;
        }

        /// <summary>
        /// Zeroes the shared array in place and rewinds. Reset only rewinds and leaves the contents
        /// alone.
        /// </summary>
        public void Clear()
        {
            Array.Clear(buffer, 0, buffer.Length);
            offset = 0;
        }

        public void Reset()
        {
            offset = 0;
        }
    }
}
