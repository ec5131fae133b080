/*
 * Writes values into a byte array one bit at a time, least significant bit first, and reads them
 * back in the same layout. A byte index and a bit offset form one cursor shared by every Pack and
 * Unpack call, so reads must repeat the order and widths of the writes. Packing only ORs bits in,
 * so the target bytes must start zeroed, and a write that crosses a byte boundary touches the next
 * byte too.
 */
using System;
using nCrunch.Common;

namespace nCrunch.TestExecution
{
	public class BitPacker
	{
		private byte[] _buffer;
		private int _byteItor;
		private byte _shiftItor;

		public BitPacker(byte[] buffer)
		{
			_buffer = buffer;
		}

		public int TotalBytesPacked
		{
			// Counts a partly filled byte as used: after 10 bits the cursor is at byte 1, bit 2,
			// giving 2.
			get { return _byteItor + (_shiftItor > 0 ? 1 : 0); }
		}

		public void PackBit(bool bit)
		{
			if (bit)
			{
				_buffer[_byteItor] |= (byte) (1 << (_shiftItor));
			}

			_shiftItor++;

			if (_shiftItor == 8)
			{
				_shiftItor = 0;
				_byteItor++;
			}
		}

		/// <summary>
		/// Writes the low bitsToPack bits of value from the current offset and spills the rest into
		/// the next byte by recursion. Example: value 5 (101), 3 bits, offset 6: bits 6 and 7 get 1
		/// and 0, the cursor moves on, and PackBits(1, 1) stores the last 1 at bit 0.
		/// </summary>
		public void PackBits(byte value, byte bitsToPack)
		{
			_buffer[_byteItor] |= (byte) (value << (_shiftItor));

			var bitsPacked = (byte) (8 - _shiftItor);

			if (bitsPacked > bitsToPack)
			{
				bitsPacked = bitsToPack;
			}

			_shiftItor += bitsPacked;

			if (_shiftItor >= 8)
			{
				_byteItor++;
				_shiftItor = 0;

				PackBits((byte) (value >> bitsPacked), (byte) (bitsToPack - bitsPacked));
			}
		}

		public byte UnpackBits(byte bitsToUnpack)
		{
			var result = (byte) (_buffer[_byteItor] >> _shiftItor);

			var bitsUnpacked = (byte) (8 - _shiftItor);

			if (bitsUnpacked >= bitsToUnpack)
			{
				bitsUnpacked = bitsToUnpack;
			}

			_shiftItor += bitsUnpacked;

			if (_shiftItor >= 8)
			{
				_byteItor++;
				_shiftItor = 0;
				byte secondHalf = UnpackBits((byte) (bitsToUnpack - bitsUnpacked));
				result |= (byte) (secondHalf << bitsUnpacked);
			}

			// Shifting left and then right within a byte clears everything above bitsToUnpack; for
			// 3 bits the shift is 5.
			int shift = 8 - bitsToUnpack;
			return (byte) ((byte) (result << shift) >> shift);
		}

		public void PackIntBits(uint value, byte bitsToPack)
		{
			int shift = 0;

			// Whole bytes go first through PackByte, then the leftover bits: 12 bits become one
			// byte plus PackBits(value >> 8, 4). UnpackIntBits reads them back with the same
			// split.
			int fullByteSize = ((bitsToPack/8)*8);

			for (; shift < fullByteSize; shift += 8)
			{
				PackByte((byte) (value >> shift));
			}

			if (bitsToPack > fullByteSize)
			{
				PackBits((byte) (value >> fullByteSize), (byte) (bitsToPack - fullByteSize));
			}
		}

		public uint UnpackIntBits(byte bitsToUnpack)
		{
			int shift = 0;

			int fullByteSize = ((bitsToUnpack/8)*8);

			uint result = 0;
			for (; shift < fullByteSize; shift += 8)
			{
				result |= (uint) UnpackByte() << shift;
			}

			result |= (uint) UnpackBits((byte) (bitsToUnpack - fullByteSize)) << fullByteSize;

			return result;
		}

		public void PackByte(byte value)
		{
			_buffer[_byteItor] |= (byte) (value << (_shiftItor));

			_byteItor++;

			if (_shiftItor > 0)
			{
				_buffer[_byteItor] |= (byte) (value >> (8 - _shiftItor));
			}
		}

		public void PackLong(long value)
		{
			for (int shift = 0; shift < 64; shift += 8)
			{
				PackByte((byte) (value >> shift));
			}
		}

		public void PackInt(int value)
		{
			for (int shift = 0; shift < 32; shift += 8)
			{
				PackByte((byte) (value >> shift));
			}
		}

		public bool UnpackBit()
		{
			var bit = ((_buffer[_byteItor] >> _shiftItor) & 1) == 1;

			_shiftItor++;

			if (_shiftItor == 8)
			{
				_shiftItor = 0;
				_byteItor++;
			}

			return bit;
		}

		public byte UnpackByte()
		{
			byte result = (byte) (_buffer[_byteItor] >> _shiftItor);

			_byteItor++;

			if (_shiftItor > 0)
			{
				result |= (byte) (_buffer[_byteItor] << (8 - _shiftItor));
			}

			return result;
		}

		public long UnpackLong()
		{
			int shift = 0;
			long result = 0;
			for (; shift < 64; shift += 8)
			{
				result |= ((long) UnpackByte()) << shift;
			}

			return result;
		}

		public int UnpackInt()
		{
			int shift = 0;
			int result = 0;
			for (; shift < 32; shift += 8)
			{
				result |= UnpackByte() << shift;
			}

			return result;
		}

		public byte[] StopPackingAndReturnPackedData()
		{
			Array.Resize(ref _buffer, _byteItor + 1);
			return _buffer;
		}

		public LightweightBinaryReader SwitchToReader()
		{
			return new LightweightBinaryReader(_buffer, TotalBytesPacked);
		}
	}
}
