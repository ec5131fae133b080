/*
 * Cuts a byte buffer into pages of at most 512 bytes and lets callers insert whole pages at any
 * index. AddData must run first, because splitData is only allocated there.
 */
using System;
using nCrunch.Compiler.OldStaticManipulation.Core;

namespace nCrunch.Compiler.OldStaticManipulation.Symbols
{
	public class SplitStream
	{
		private byte[][] splitData;
		private int originalStreamLength;
		/// <summary>
		/// Each call replaces all earlier pages. The page array is sized by
		/// MathHelpers.Quotient(dataLength), which must be at least the number of 512-byte chunks,
		/// or indexing fails. A length of 1300 gives pages of 512, 512 and 276 bytes.
		/// </summary>
		public void AddData(byte[] streamData, Int32 dataLength)
		{
			int num = MathHelpers.Quotient(dataLength);
			
			splitData = new byte[num][];
			originalStreamLength = dataLength;
			// With zero length, no pages are filled.
			if (dataLength == 0)
			{
				return;
			}
			int i = 0;
			int num2 = 0;
			int num3 = 0;
			byte[] array = null;
			while (i < dataLength)
			{
				if (num2 == 512 || i == 0)
				{
					num2 = 0;
					array = new byte[Math.Min(dataLength - num3 * 512, 512)];
					splitData[num3] = array;
					num3++;
				}
				array[num2] = streamData[i];
				i++;
				num2++;
			}
		}
		/// <summary>
		/// The array grows by one, and the pages from pageNumber onward shift up one slot:
		/// inserting X at 1 into [A,B,C] gives [A,X,B,C]. pageNumber may range from zero to the old
		/// page count. TotalDataLength is not changed.
		/// </summary>
		public void InsertPage(Int32 pageNumber, byte[] pageData)
		{
			Array.Resize<byte[]>(ref splitData, splitData.Length + 1);
			for (int i = splitData.Length - 1; i > pageNumber; i--)
			{
				splitData[i] = splitData[i - 1];
			}
			splitData[pageNumber] = pageData;
		}
		public byte[][] Data
		{
			get
			{
				return splitData;
			}
		}
		public Int32 TotalDataLength
		{
			get
			{
				return originalStreamLength;
			}
		}
	}
}
