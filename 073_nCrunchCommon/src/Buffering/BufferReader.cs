/*
 * Reads back the values that BufferWriter puts into an IBufferStream. Fixed-size values are read
 * from the stream straight into a local through a byte pointer. A string is an Int32 character
 * count followed by two bytes per character. Arrays, dictionaries and nullable values are built by
 * calling the primitive readers in the order the writer wrote them. Every call moves the shared
 * stream Position, so reads must follow the write order exactly.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Common.Buffering
{
	public partial class BufferReader : IDisposable
	{
		/// <summary>
		/// Dispose disposes this same stream, so the reader owns it once constructed.
		/// </summary>
		public BufferReader(IBufferStream stream)
		{
			_stream = stream;
		}

		public IBufferStream UnderlyingStream => _stream;

		/// <summary>
		/// The typed readers copy raw bytes into the local, so the byte order is the process's
		/// native order and must match the writer's.
		/// </summary>
		public unsafe bool ReadBoolean()
		{
			bool result;
			_stream.Read((byte*)&result, 1);
			return result;
		}

		public unsafe byte ReadByte()
		{
			byte result;
			_stream.Read(&result, 1);
			return result;
		}

		public unsafe sbyte ReadSByte()
		{
			sbyte result;
			_stream.Read((byte*)&result, 1);
			return result;
		}

		public unsafe ushort ReadUInt16()
		{
			ushort result;
			_stream.Read((byte*)&result, 2);
			return result;
		}

		public unsafe short ReadInt16()
		{
			short result;
			_stream.Read((byte*)&result, 2);
			return result;
		}

		public unsafe uint ReadUInt32()
		{
			uint result;
			_stream.Read((byte*)&result, 4);
			return result;
		}

		public unsafe int ReadInt32()
		{
			int result;
			_stream.Read((byte*)&result, 4);
			return result;
		}

		public unsafe ulong ReadUInt64()
		{
			ulong result;
			_stream.Read((byte*)&result, 8);
			return result;
		}

		public unsafe long ReadInt64()
		{
			long result;
			_stream.Read((byte*)&result, 8);
			return result;
		}

		public unsafe float ReadSingle()
		{
			float result;
			_stream.Read((byte*)&result, 4);
			return result;
		}

		public unsafe double ReadDouble()
		{
			double result;
			_stream.Read((byte*)&result, 8);
			return result;
		}

		public unsafe char ReadChar()
		{
			char result;
			_stream.Read((byte*)&result, 2);
			return result;
		}

		public unsafe string ReadString()
		{
			int length;
			_stream.Read((byte*)&length, 4);
			
			return _stream.ReadString(length);
		}

		public unsafe void ReadBytes(byte *dest, int count)
		{
			_stream.Read(dest, count);
		}

		public byte[] ReadBytes(int count)
		{
			// A count of zero returns a shared empty array instead of allocating.
			if (count == 0)
				return Empty<byte>.Array;

			var bytes = new byte[count];
			_stream.Read(bytes, 0, count);
			return bytes;
		}

		public string[] ReadStringArray()
		{
			var count = ReadInt32();
			if (count == 0)
				return Empty<string>.Array;

			var array = new string[count];
			for (var index = 0; index < array.Length; index++)
				array[index] = ReadString();

			return array;
		}

		public Dictionary<string, string> ReadStringDictionary()
		{
			// A negative size makes the Dictionary constructor throw; duplicate keys keep the last
			// value read.
			var size = ReadInt32();
			var result = new Dictionary<string, string>(size);
			for (var index = 0; index < size; index++)
			{
				string key = ReadString();
				string value = ReadString();
				// BufferWriter writes a null value as an empty string, so both an empty value and
				// a null one read back as null.
				if (value == string.Empty)
					value = null;

				result[key] = value;
			}

			return result;
		}

		public TimeSpan? ReadNullableTimeSpan()
		{
			// A leading Boolean marks presence; when it is false, no Int64 ticks follow.
			if (ReadBoolean())
				return new TimeSpan(ReadInt64());
			
			return null;
		}

		public DateTime? ReadNullableDateTime()
		{
			if (ReadBoolean())
				return new DateTime(ReadInt64());

			return null;
		}

		public string ReadNullableString()
		{
			if (ReadBoolean())
				return ReadString();
		
			return null;
		}

		public string TryReadString()
		{
			// This returns null only when Position equals Length exactly; any bytes left are read
			// as a full string.
			if (_stream.Position == _stream.Length)
				return null;

			return ReadString();
		}

		public bool? TryReadBoolean()
		{
			if (_stream.Position == _stream.Length)
				return null;

			return ReadBoolean();
		}

		public void Dispose()
		{
			_stream.Dispose();
		}

		private IBufferStream _stream;
		private char[] _stringBuffer;
	}
}
