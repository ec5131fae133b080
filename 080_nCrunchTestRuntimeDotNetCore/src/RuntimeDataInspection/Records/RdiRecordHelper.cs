/*
 * Shared helpers for the bit-packed records: rounding bit counts up to bytes, and a variable-width
 * thread ID encoding whose size, writer and reader must agree.
 */
using System.Diagnostics;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records
{
	[DebuggerStepThrough]
	public static class RdiRecordHelper
	{
		/// <summary>
		/// Performs ceiling division by 8: 17 bits gives 2 bytes with 1 bit left over, so 3; 16
		/// bits gives exactly 2.
		/// </summary>
		public static uint BitsToBytes(uint bits)
		{
			var bytes = bits / 8;

			var leftoverBits = bits % 8;

			return leftoverBits == 0 ? bytes : bytes + 1;
		}

		/// <summary>
		/// Must match WriteInterprocessThreadId: 34 bits from 256 upward, 10 bits from 16 to 255,
		/// otherwise 5 bits.
		/// </summary>
		public static int GetInterprocessThreadIdBitSize(int interprocessThreadId)
		{
			if (interprocessThreadId >= 256)
				return 2 + 32;

			if (interprocessThreadId >= 16)
				return 2 + 8;

			return 1 + 4;
		}

		/// <summary>
		/// A clear first bit means a 4-bit value follows. A set first bit means a second bit picks
		/// a full int (set) or a byte (clear).
		/// </summary>
		public static int ReadInterprocessThreadId(UnsafeBitUnpacker unpacker)
		{
			bool isShort = unpacker.UnpackBit();

			if (isShort)
			{
				bool isByte = unpacker.UnpackBit();
				if (isByte)
					return unpacker.UnpackInt();

				return unpacker.UnpackByte();
			}

			return (int)unpacker.UnpackIntBits(4);
		}

		public static void WriteInterprocessThreadId(ref UnsafeBitPacker bitPacker, int interprocessThreadId)
		{
			if (interprocessThreadId >= 256)
			{
				bitPacker.PackBit(true);
				bitPacker.PackBit(true);
				bitPacker.PackInt(interprocessThreadId);
			}
			else if (interprocessThreadId >= 16)
			{
				bitPacker.PackBit(true);
				bitPacker.PackBit(false);
				bitPacker.PackByte((byte)interprocessThreadId);
			}
			else
			{
				bitPacker.PackBit(false);
				bitPacker.PackIntBits((uint)interprocessThreadId, 4);
			}
		}
	}
}
