/*
 * Writes values into an IBufferStream in the layout that BufferReader reads back. Each fixed-size
 * value is written as its raw in-memory bytes through a pointer. Strings get an Int32 character
 * count followed by their UTF-16 data. Nullable values get a Boolean presence flag followed by
 * their payload. Arrays and dictionaries are built from those same primitive writes.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Common.Buffering
{
	public class BufferWriter : IDisposable
	{
		private IBufferStream _stream;

		/// <summary>
		/// Dispose disposes this stream, so the writer owns it.
		/// </summary>
		public BufferWriter(IBufferStream stream)
		{
			_stream = stream;
		}

		public void Dispose()
		{
			_stream.Dispose();
		}

		public IBufferStream UnderlyingStream => _stream;

		public unsafe void Write(byte* source, int count)
		{
			_stream.Write(source, count);
		}

		public unsafe void Write(bool value)
		{
			_stream.Write((byte*)&value, 1);
		}

		public unsafe void Write(byte value)
		{
			_stream.Write(&value, 1);
		}

		public unsafe void Write(sbyte value)
		{
			_stream.Write((byte*)&value, 1);
		}

		public unsafe void Write(ushort value)
		{
			_stream.Write((byte*)&value, 2);
		}

		public unsafe void Write(short value)
		{
			_stream.Write((byte*)&value, 2);
		}

		public unsafe void Write(uint value)
		{
			_stream.Write((byte*)&value, 4);
		}

		public unsafe void Write(int value)
		{
			_stream.Write((byte*)&value, 4);
		}

		public unsafe void Write(ulong value)
		{
			_stream.Write((byte*)&value, 8);
		}

		public unsafe void Write(long value)
		{
			_stream.Write((byte*)&value, 8);
		}

		public unsafe void Write(float value)
		{
			_stream.Write((byte*)&value, 4);
		}

		public unsafe void Write(double value)
		{
			_stream.Write((byte*)&value, 8);
		}

		public unsafe void Write(char value)
		{
			_stream.Write((byte*)&value, 2);
		}

		/// <summary>
		/// A null string throws when its Length is read. Use WriteNullableString for values that
		/// may be null.
		/// </summary>
		public unsafe void Write(string value)
		{
			var length = value.Length; // length in characters, not bytes
			_stream.Write((byte*)&length, 4);
			fixed (char * dataToWrite = value)
				_stream.Write((byte*)dataToWrite, length * 2);
		}

		/// <summary>
		/// Raw byte arrays and the typed arrays below are written with no count prefix, so the
		/// reader must already know the length.
		/// </summary>
		public void Write(byte[] value)
		{
		 	_stream.Write(value, 0, value.Length);
		}

		public unsafe void Write(char[] value)
		{
			fixed (char * dataToWrite = value)
				_stream.Write((byte*)dataToWrite, value.Length * 2);
		}

		public unsafe void Write(int [] value)
		{
			fixed (int * dataToWrite = value)
				_stream.Write((byte*)dataToWrite, value.Length * 4);
		}

		public unsafe void Write(uint [] value)
		{
			fixed (uint * dataToWrite = value)
				_stream.Write((byte*)dataToWrite, value.Length * 4);
		}

		public unsafe void Write(long [] value)
		{
			fixed (long * dataToWrite = value)
				_stream.Write((byte*)dataToWrite, value.Length * 8);
		}

		public unsafe void Write(ulong [] value)
		{
			fixed (ulong * dataToWrite = value)
				_stream.Write((byte*)dataToWrite, value.Length * 8);
		}

		public void Write(TimeSpan? timeSpan)
		{
			if (timeSpan.HasValue)
			{
				Write(true);
				Write(timeSpan.Value.Ticks);
				return;
			}

			Write(false);
		}

		/// <summary>
		/// Only Ticks are stored, so DateTime.Kind is not kept; the reader rebuilds the value from
		/// ticks alone.
		/// </summary>
		public void Write(DateTime? dateTime)
		{
			if (dateTime.HasValue)
			{
				Write(true);
				Write(dateTime.Value.Ticks);
				return;
			}

			Write(false);
		}

		public void WriteNullableString(string str)
		{
			if (str != null)
			{
				Write(true);
				Write(str);
				return;
			}

			Write(false);
		}

		public void WriteStringArray(string[] stringArray)
		{
			// A null array throws here, because no null marker is written.
			Write(stringArray.Length);

			for (var index = 0; index < stringArray.Length; index++)
				Write(stringArray[index]);
		}

		public void WriteStringDictionary(IDictionary<string, string> stringDictionary)
		{
			// A null dictionary is written as count 0 and so reads back as an empty dictionary.
			if (stringDictionary == null)
			{
				Write(0);
				return;
			}

			Write(stringDictionary.Count);
			foreach (KeyValuePair<string, string> pair in stringDictionary)
			{
				Write(pair.Key);
				// A null value is written as an empty string, and BufferReader turns empty back
				// into null.
				if (pair.Value == null)
				{
					Write(String.Empty);
				}
				else
				{
					Write(pair.Value);
				}
			}
		}
	}
}
