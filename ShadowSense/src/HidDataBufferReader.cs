/*
 * Decodes little- or big-endian integers, booleans, enums and byte runs from a byte array held by
 * the reader. Read* methods decode at an internal cursor and advance it by the value's width. Get*
 * methods decode at an explicit offset and leave the cursor untouched, and every Read* delegates
 * to its Get* twin. Enum helpers choose the integer reader from the enum's underlying type and
 * turn the number into the enum with Enum.Parse on its decimal string. No method checks bounds
 * itself, so an offset past the end surfaces as the array's IndexOutOfRangeException.
 */
using System;
using ShadowSense.Utils;

namespace ShadowSense
{
	/// <summary>
	/// Being a struct, a copy of the reader gets its own cursor but still points at the same byte
	/// array, so advancing a copy does not move the original.
	/// </summary>
	internal struct HidDataBufferReader
	{
		/// <summary>
		/// The caller's array is stored by reference, so Clear and the Shift methods change the
		/// caller's data.
		/// </summary>
		private byte[] buffer;
		private int offset;

		public HidDataBufferReader(byte[] buf)
		{
			buffer = buf;
			offset = 0;
		}

		public byte[] Data => buffer;
		public int Offset => offset;

		/// <summary>
		/// The width read follows the enum's base type, e.g. 1 byte for an enum declared ": byte"
		/// and 4 bytes for the default int. Enum.Parse accepts a numeric string even when no named
		/// member has that value, so undefined values come back as the enum rather than throwing.
		/// </summary>
		public TEnum ReadEnum<TEnum>(bool littleEndian = true)
		{
			Type t = typeof(TEnum);
			object val;
			// Matching on the type's simple Name means "Byte" selects the 1-byte reader and
			// "UInt64" the 8-byte reader.
			switch (Enum.GetUnderlyingType(t).Name)
			{
				case "SByte":
					val = ReadSByte();
					break;
				case "Byte":
					val = ReadByte();
					break;
				case "Int16":
					val = ReadInt16(littleEndian);
					break;
				case "UInt16":
					val = ReadUInt16(littleEndian);
					break;
				case "Int32":
					val = ReadInt32(littleEndian);
					break;
				case "UInt32":
					val = ReadUInt32(littleEndian);
					break;
				case "Int64":
					val = ReadInt64(littleEndian);
					break;
				case "UInt64":
					val = ReadUInt64(littleEndian);
					break;
				default:
					// Any other base type name ends here. A TEnum that is not an enum fails
					// earlier, in Enum.GetUnderlyingType.
					throw new ArgumentException("TEnum");
			}
			
			// The boxed integer is passed through its decimal string, because a generic TEnum
			// cannot be cast directly from an arbitrary integer type.
			return (TEnum)Enum.Parse(t, val.ToString());
		}

		/// <summary>
		/// Peeks with the Get* readers and tracks the width by hand, so the cursor moves only after
		/// parsing has been attempted.
		/// </summary>
		public bool TryReadEnum<TEnum>(out TEnum val, bool littleEndian = true)
		{
			Type t = typeof(TEnum);
			object bitmask;
			int size;
			switch (Enum.GetUnderlyingType(t).Name)
			{
				case "SByte":
					bitmask = GetSByte(offset);
					size = 1;
					break;
				case "Byte":
					bitmask = GetByte(offset);
					size = 1;
					break;
				case "Int16":
					bitmask = GetInt16(offset, littleEndian);
					size = 2;
					break;
				case "UInt16":
					bitmask = GetUInt16(offset, littleEndian);
					size = 2;
					break;
				case "Int32":
					bitmask = GetInt32(offset, littleEndian);
					size = 4;
					break;
				case "UInt32":
					bitmask = GetUInt32(offset, littleEndian);
					size = 4;
					break;
				case "Int64":
					bitmask = GetInt64(offset, littleEndian);
					size = 8;
					break;
				case "UInt64":
					bitmask = GetUInt64(offset, littleEndian);
					size = 8;
					break;
				default:
					throw new ArgumentException("TEnum");
			}

			try
			{
				val = (TEnum)Enum.Parse(t, bitmask.ToString());
				// On success and on both failure paths the cursor moves by the full width, so the
				// next field is still read from the right place.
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
			// Post-increment reads at the current cursor, then moves it on by one. Any nonzero
			// byte reads as true.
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

		/// <summary>
		/// Same pattern as the methods below it: decode at the cursor, then advance by the width
		/// (2, 4 or 8 bytes).
		/// </summary>
		public Int16 ReadInt16(bool littleEndian = true)
		{
			Int16 val = GetInt16(offset, littleEndian);
			offset += 2;
			return val;
		}

		public UInt16 ReadUInt16(bool littleEndian = true)
		{
			UInt16 val = GetUInt16(offset, littleEndian);
			offset += 2;
			return val;
		}

		public Int32 ReadInt32(bool littleEndian = true)
		{
			Int32 val = GetInt32(offset, littleEndian);
			offset += 4;
			return val;
		}

		public UInt32 ReadUInt32(bool littleEndian = true)
		{
			UInt32 val = GetUInt32(offset, littleEndian);
			offset += 4;
			return val;
		}

		public Int64 ReadInt64(bool littleEndian = true)
		{
			Int64 val = GetInt64(offset, littleEndian);
			offset += 8;
			return val;
		}

		public UInt64 ReadUInt64(bool littleEndian = true)
		{
			UInt64 val = GetUInt64(offset, littleEndian);
			offset += 8;
			return val;
		}

		/// <summary>
		/// Takes everything from the cursor to the end, leaving the cursor at buffer.Length.
		/// </summary>
		public byte[] ReadData()
		{
			byte[] val = GetData(offset);
			offset += val.Length;
			return val;
		}

		/// <summary>
		/// Advances by the length actually copied, which can be shorter than requested near the end
		/// of the buffer.
		/// </summary>
		public byte[] ReadData(int length)
		{
			byte[] val = GetData(offset, length);
			offset += val.Length;
			return val;
		}

		/// <summary>
		/// The offset parameter hides the cursor field, so this and the other Get* methods never
		/// touch the cursor.
		/// </summary>
		public TEnum GetEnum<TEnum>(int offset, bool littleEndian = true)
		{
			Type t = typeof(TEnum);
			object val;
			switch (Enum.GetUnderlyingType(t).Name)
			{
				case "SByte":
					val = GetSByte(offset);
					break;
				case "Byte":
					val = GetByte(offset);
					break;
				case "Int16":
					val = GetInt16(offset, littleEndian);
					break;
				case "UInt16":
					val = GetUInt16(offset, littleEndian);
					break;
				case "Int32":
					val = GetInt32(offset, littleEndian);
					break;
				case "UInt32":
					val = GetUInt32(offset, littleEndian);
					break;
				case "Int64":
					val = GetInt64(offset, littleEndian);
					break;
				case "UInt64":
					val = GetUInt64(offset, littleEndian);
					break;
				default:
					throw new ArgumentException("TEnum");
			}
			
			return (TEnum)Enum.Parse(t, val.ToString());
		}

		/// <summary>
		/// Like TryReadEnum, but the cursor is not moved.
		/// </summary>
		public bool TryGetEnum<TEnum>(int offset, out TEnum val, bool littleEndian = true)
		{
			Type t = typeof(TEnum);
			object bitmask;
			switch (Enum.GetUnderlyingType(t).Name)
			{
				case "SByte":
					bitmask = GetSByte(offset);
					break;
				case "Byte":
					bitmask = GetByte(offset);
					break;
				case "Int16":
					bitmask = GetInt16(offset, littleEndian);
					break;
				case "UInt16":
					bitmask = GetUInt16(offset, littleEndian);
					break;
				case "Int32":
					bitmask = GetInt32(offset, littleEndian);
					break;
				case "UInt32":
					bitmask = GetUInt32(offset, littleEndian);
					break;
				case "Int64":
					bitmask = GetInt64(offset, littleEndian);
					break;
				case "UInt64":
					bitmask = GetUInt64(offset, littleEndian);
					break;
				default:
					throw new ArgumentException("TEnum");
			}

			try
			{
				val = (TEnum)Enum.Parse(t, bitmask.ToString());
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
			// In the default unchecked context the byte's bits are reinterpreted, so 0xFF becomes
			// -1.
			return (sbyte)buffer[offset];
		}

		public byte GetByte(int offset)
		{
			return buffer[offset];
		}

		/// <summary>
		/// Little-endian takes the low byte first: bytes 0x34, 0x12 give 0x1234. Big-endian reads
		/// the same pair as 0x3412.
		/// </summary>
		public Int16 GetInt16(int offset, bool littleEndian = true)
		{
			if (littleEndian)
			{
				return (Int16)((buffer[offset + 1] << 8) |
								buffer[offset]);
			}
			return (Int16)((buffer[offset] << 8) |
							buffer[offset + 1]);
		}

		public UInt16 GetUInt16(int offset, bool littleEndian = true)
		{
			if (littleEndian)
			{
				return (UInt16)((buffer[offset + 1] << 8) |
								buffer[offset]);
			}
			return (UInt16)((buffer[offset] << 8) |
							buffer[offset + 1]);
		}

		/// <summary>
		/// Shifts are done in int, so a top byte of 0x80 or more yields a negative result, as a
		/// two's-complement Int32 should.
		/// </summary>
		public Int32 GetInt32(int offset, bool littleEndian = true)
		{
			if (littleEndian)
			{
				return ((buffer[offset + 3] << 24) |
						(buffer[offset + 2] << 16) |
						(buffer[offset + 1] << 8) |
						 buffer[offset]);
			}
			return ((buffer[offset] << 24) |
					(buffer[offset + 1] << 16) |
					(buffer[offset + 2] << 8) |
					 buffer[offset + 3]);
		}

		/// <summary>
		/// Each byte is widened to UInt32 before shifting so the top byte cannot push the result
		/// into a negative int. Little-endian bytes 01 00 00 80 give 0x80000001.
		/// </summary>
		public UInt32 GetUInt32(int offset, bool littleEndian = true)
		{
			if (littleEndian)
			{
				return ((UInt32)buffer[offset + 3] << 24 |
						(UInt32)buffer[offset + 2] << 16 |
						(UInt32)buffer[offset + 1] << 8 |
						 buffer[offset]);
			}
			return ((UInt32)buffer[offset] << 24 |
					(UInt32)buffer[offset + 1] << 16 |
					(UInt32)buffer[offset + 2] << 8 |
					 buffer[offset + 3]);
		}

		/// <summary>
		/// Widening to Int64 before shifting is needed because an int shift uses only the low five
		/// bits of the count: 56 would act as 24.
		/// </summary>
		public Int64 GetInt64(int offset, bool littleEndian = true)
		{
			if (littleEndian)
			{
				return ((Int64)buffer[offset + 7] << 56 |
						(Int64)buffer[offset + 6] << 48 |
						(Int64)buffer[offset + 5] << 40 |
						(Int64)buffer[offset + 4] << 32 |
						(Int64)buffer[offset + 3] << 24 |
						(Int64)buffer[offset + 2] << 16 |
						(Int64)buffer[offset + 1] << 8 |
						 buffer[offset]);
			}
			return ((Int64)buffer[offset] << 56 |
					(Int64)buffer[offset + 1] << 48 |
					(Int64)buffer[offset + 2] << 40 |
					(Int64)buffer[offset + 3] << 32 |
					(Int64)buffer[offset + 4] << 24 |
					(Int64)buffer[offset + 5] << 16 |
					(Int64)buffer[offset + 6] << 8 |
					 buffer[offset + 7]);
		}

		public UInt64 GetUInt64(int offset, bool littleEndian = true)
		{
			if (littleEndian)
			{
				return ((UInt64)buffer[offset + 7] << 56 |
						(UInt64)buffer[offset + 6] << 48 |
						(UInt64)buffer[offset + 5] << 40 |
						(UInt64)buffer[offset + 4] << 32 |
						(UInt64)buffer[offset + 3] << 24 |
						(UInt64)buffer[offset + 2] << 16 |
						(UInt64)buffer[offset + 1] << 8 |
						 buffer[offset]);
			}
			
			return ((UInt64)buffer[offset] << 56 |
					(UInt64)buffer[offset + 1] << 48 |
					(UInt64)buffer[offset + 2] << 40 |
					(UInt64)buffer[offset + 3] << 32 |
					(UInt64)buffer[offset + 4] << 24 |
					(UInt64)buffer[offset + 5] << 16 |
					(UInt64)buffer[offset + 6] << 8 |
					 buffer[offset + 7]);
		}

		/// <summary>
		/// A copy of the tail from offset onward. An offset equal to the length gives an empty
		/// array.
		/// </summary>
		public byte[] GetData(int offset)
		{
			byte[] val = new byte[buffer.Length - offset];
			Array.Copy(buffer, offset, val, 0, buffer.Length - offset);
			return val;
		}

		public byte[] GetData(int offset, int length)
		{
			// The request is clamped to what remains. With a 10-byte buffer, offset 8 and length
			// 5, only 2 bytes are copied.
			length = Math.Min(length, buffer.Length - offset);
			byte[] val = new byte[length];
			Array.Copy(buffer, offset, val, 0, length);
			return val;
		}

		/// <summary>
		/// Only moves the cursor. Going past the end is not detected until the next read.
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
		/// The cursor is rewound to 0 because the contents have been moved under it.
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
		/// Zeroes the shared array in place and rewinds the cursor.
		/// </summary>
		public void Clear()
		{
			Array.Clear(buffer, 0, buffer.Length);
			offset = 0;
		}

		/// <summary>
		/// Rewinds the cursor without altering the data.
		/// </summary>
		public void Reset()
		{
			offset = 0;
		}
	}
}
