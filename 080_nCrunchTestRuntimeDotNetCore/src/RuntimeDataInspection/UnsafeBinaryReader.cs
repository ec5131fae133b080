/*
 * Reads values one after another from a raw pointer, advancing past each by its size, with no
 * bounds checks and in the machine's byte order. The caller must know the layout and keep the
 * memory alive while reading.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	public class UnsafeBinaryReader
	{
		private unsafe byte* _startPosition;
		private unsafe byte* _position;

		/// <summary>
		/// The starting pointer is kept so that TotalBytesRead can measure progress.
		/// </summary>
		public unsafe UnsafeBinaryReader(byte* position)
		{
			_startPosition = _position = position;
		}

		/// <summary>
		/// The unpacker starts at the current position, and this reader does not advance.
		/// </summary>
		public unsafe UnsafeBitUnpacker ToUnpacker()
		{
			return new UnsafeBitUnpacker(_position);
		}

		public unsafe byte* Position
		{
			get => _position;
			set => _position = value;
		}

		public unsafe bool ReadBoolean()
		{
			var result = *_position != 0;
			_position++;
			return result;
		}

		public unsafe byte ReadByte()
		{
			var result = *_position;
			_position++;
			return result;
		}

		public unsafe sbyte ReadSByte()
		{
			var result = *((sbyte*)_position);
			_position++;
			return result;
		}

		public unsafe short ReadInt16()
		{
			var result = *((short*)_position);
			_position += 2;
			return result;
		}

		public unsafe ushort ReadUInt16()
		{
			var result = *((ushort*)_position);
			_position += 2;
			return result;
		}

		public unsafe int ReadInt32()
		{
			var result = *((Int32*)_position);
			_position += 4;
			return result;
		}

		public unsafe uint ReadUInt32()
		{
			var result = *((UInt32*)_position);
			_position += 4;
			return result;
		}

		public unsafe long ReadInt64()
		{
			var result = *((Int64*)_position);
			_position += 8;
			return result;
		}

		public unsafe ulong ReadUInt64()
		{
			var result = *((Int64*)_position);
			_position += 8;
			return (ulong)result;
		}

		public unsafe float ReadSingle()
		{
			var result = *((float*)_position);
			_position += 4;
			return result;
		}

		public unsafe double ReadDouble()
		{
			var result = *((double*)_position);
			_position += 8;
			return result;
		}

		public unsafe char ReadChar()
		{
			var result = *((ushort*)_position);
			_position += 2;
			return (char)result;
		}

		/// <summary>
		/// The format is a ulong custom type id, an int32 byte length, then that many bytes, which
		/// are copied into a new array.
		/// </summary>
		public unsafe RdiCustomDataTypePayload ReadCustom()
		{
			var customTypeId = ReadUInt64();
			var length = ReadInt32();
			var valueBuffer = new byte[length];

			Marshal.Copy(new IntPtr(_position), valueBuffer, 0, length);

			_position += length;

			return new RdiCustomDataTypePayload(valueBuffer, customTypeId);
		}

		/// <summary>
		/// The format is an int32 count of UTF-16 chars, then 2 bytes per char. Int32.MaxValue
		/// means null. A set high bit marks a truncated string, which is read with the bit cleared
		/// and "..." appended; for example, 0x80000003 gives three chars plus "...".
		/// </summary>
		public unsafe string ReadString()
		{
			var stringLength = ReadInt32();

			if (stringLength == Int32.MaxValue)
			{
				return null;
			}

			var secondLengthBitFlag = (stringLength & 0x80000000) > 0;
			if (secondLengthBitFlag)
			{
				stringLength = stringLength & Int32.MaxValue;
			}

			var numberOfBytes = stringLength * 2;
			var stringBuffer = new byte[numberOfBytes];
			Marshal.Copy(new IntPtr(_position), stringBuffer, 0, numberOfBytes);

			var result = Encoding.Unicode.GetString(stringBuffer, 0, numberOfBytes);
			if (secondLengthBitFlag)
			{
				result += "...";
			}

			_position += numberOfBytes;

			return result;
		}

		/// <summary>
		/// Counts from the constructor's pointer, so assigning Position changes it too.
		/// </summary>
		public unsafe int TotalBytesRead => (int)(_position - _startPosition);
	}
}
