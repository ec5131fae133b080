/*
 * A growable byte writer: each write calls ensureCanFit, stores at the cursor and advances it.
 * Values go out either raw or as CIL compressed unsigned integers.
 */
using System;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Manipulation
{
	public class CilExpandableBuffer
	{
		private byte[] _buffer;
		private int _position;

		public CilExpandableBuffer(int initialSize)
		{
			_buffer = new byte[initialSize];
		}

		/// <summary>
		/// Wraps the current array, and a resize swaps in a new array, so take this after the last
		/// write.
		/// </summary>
		public CilAddress AsCilAddress()
		{
			return new CilAddress(_buffer, 0);
		}

		/// <summary>
		/// Rewinds the cursor only; the old bytes and the capacity stay.
		/// </summary>
		public void Reset()
		{
			_position = 0;
		}

		private void ensureCanFit(int size)
		{
			var minimumSize = _position + size;
			// Grows when a write would reach or pass the end, to twice the old length plus the
			// need: length 16, position 10 and size 8 give 50.
			if (minimumSize >= _buffer.Length)
				Array.Resize(ref _buffer, _buffer.Length * 2 + minimumSize);
		}

		public void AdjustPosition(int delta)
		{
			_position += delta;
		}

		public void CopyBytes(CilAddress source, uint bytesToCopy)
		{
			ensureCanFit((int) bytesToCopy);
			Array.Copy(source.RawData, source.Offset, _buffer, _position, bytesToCopy);
			_position += (int) bytesToCopy;
		}

		public void WriteByte(byte b)
		{
			ensureCanFit(1);
			_buffer[_position++] = b;
		}

		public void WriteCompressedUInt32(uint value)
		{
			// Uses one byte below 128, two bytes with high bits 10 below 16384, and four bytes
			// with high bits 110 otherwise; 300 becomes 0x81 0x2C.
			if (value < 128)
			{
				ensureCanFit(1);
				_buffer[_position++] = (byte) value;
			}
			else if (value < 16384)
			{
				ensureCanFit(2);
				_buffer[_position++] = (byte) (0x80 | (value >> 8));
				_buffer[_position++] = (byte) (value & 0xFF);
			}
			else
			{
				ensureCanFit(4);
				_buffer[_position++] = (byte) ((value >> 24) | 0xc0);
				_buffer[_position++] = (byte) ((value >> 16) & 0xFF);
				_buffer[_position++] = (byte) ((value >> 8) & 0xFF);
				_buffer[_position++] = (byte) (value & 0xFF);
			}
		}
	}
}
