/*
 * Keeps a read position into a caller's byte array. Every read checks that position against Length
 * and moves it past the bytes read. Wider integers are built from single-byte reads.
 */
using System;
using System.IO;

namespace nCrunch.Common
{
	/// <summary>
	/// Reads little-endian values from the first Length bytes of a byte array, without the stream
	/// that BinaryReader needs.
	/// </summary>
	public class LightweightBinaryReader
	{
		private readonly byte[] _buffer;

		public LightweightBinaryReader(byte[] buffer, int length)
		{
			_buffer = buffer;
			Length = length;
		}

		public int Position { get; set; }

		public int Length { get; private set; }

		public byte ReadByte()
		{
			if (Position >= Length)
				throw new EndOfStreamException();

			return _buffer[Position++];
		}

		public byte[] ReadBytes(int count)
		{
			// The whole count is checked before copying, so a request running past Length throws
			// and leaves Position unchanged.
			if (Position + count > Length)
				throw new EndOfStreamException();

			var result = new byte[count];
			Array.Copy(_buffer, Position, result, 0, count);
			Position += count;
			return result;
		}

		public bool ReadBoolean()
		{
			return ReadByte() != 0;
		}

		public int ReadInt32()
		{
			return (int)ReadUInt32();
		}

		public uint ReadUInt32()
		{
			// C# evaluates the operands left to right, so the first byte is the lowest: bytes 01
			// 02 00 00 give 0x0201, which is 513.
			return ReadByte() | (uint)ReadByte() << 8 | (uint)ReadByte() << 16 | (uint)ReadByte() << 24;
		}

		public long ReadInt64()
		{
			return (long)ReadUInt64();
		}

		public ulong ReadUInt64()
		{
			// The first four bytes form the low 32 bits and the next four the high 32 bits.
			return ReadUInt32() | (ulong)ReadUInt32() << 32;
		}
	}
}
