/*
 * Hashes a string's ASCII bytes by XORing them as 4-byte ints, then folding in any trailing 2-byte
 * and 1-byte pieces. It finishes with a fixed OR and two shift-and-XOR steps.
 */
using System.Text;

namespace nCrunch.Compiler.StaticManipulation.Symbols
{
	public static class StringHasher
	{
		public static unsafe int CalculateHash(string str)
		{
			fixed (byte* s = Encoding.ASCII.GetBytes(str))
			{
				byte* ptr = s;
				// A 7-character string gives one full 4-byte word, then a 16-bit piece from bytes
				// 4 and 5, then an 8-bit piece from byte 6.
				int wordCount = str.Length >> 2;
				int hash = 0;
				for (int i = 0; i < wordCount; i++)
					hash ^= getIntFromMemoryLocation(ptr + i * 4);
				ptr += wordCount * 4;

				int value;
				byte* remainderPtr = ptr;
				if ((str.Length & 2) != 0)
				{
					value = getIntFromMemoryLocation(ptr) & 65535;
					hash ^= value;
					remainderPtr = ptr + 2;
				}
				if ((str.Length & 1) != 0)
				{
					value = getIntFromMemoryLocation(remainderPtr) & 255;
					hash ^= value;
				}
				hash |= 538976288;
				value = hash;
				value >>= 11;
				hash ^= value;
				value = hash;
				value >>= 16;
				value ^= hash;
				return (int)(value % 0xffffffffL);
			}
		}

		private static unsafe int getIntFromMemoryLocation(byte* location)
		{
			return *(int*)location;
		}
	}
}
