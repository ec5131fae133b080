using System;
using System.Runtime.InteropServices;

namespace nCrunch.Common.Buffering
{
	/// <summary>
	/// Shared raw copy helpers used by the chunked stream for multi-byte reads and writes.
	/// </summary>
	public static class BufferHelper
	{
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "memmove")]
        public static extern unsafe IntPtr MemMove([Out] byte * dest, [In] byte * src, [In] UInt32 count);

        /* Use the official MemMove function for large copying, which might be accelerated a little by the built in instructions */
		/* For smaller amounts we'll use a loop to get around the overhead of calling an extern */
		public static unsafe void CopyMemory(byte* source, byte* dest, int count)
		{
			// Above 2048 bytes the native memmove call is worth its overhead; memmove also
			// tolerates overlapping ranges, unlike the loop below.
			if (count > 2048)
				// The runtime's own memmove: msvcrt.dll stands only on Windows (and under Mono's map).
				Buffer.MemoryCopy(source, dest, count, count);
			else
			{
				/* In a 32-bit process copy in 4-byte chunks, in a 64-bit process copy in 8-byte chunks */
                byte* end;

                if (IntPtr.Size == 4)
                {
                    // Whole 4-byte words only, e.g. count 11 copies two words then 3 single bytes.
                    end = source + (count / 4) * 4;
                    while (source < end)
                    {
                        *(int*)dest = *(int*)source;

                        source += 4;
                        dest += 4;
                    }
                    // After the loop source points just past the last word, so the tail end is
                    // measured from there.
                    end = source + (count % 4);
                }
                else
                {
                    // Whole 8-byte words only, e.g. count 21 copies two longs then 5 single bytes.
                    end = source + (count / 8) * 8;
                    while (source < end)
                    {
                        *(long*)dest = *(long*)source;

                        source += 8;
                        dest += 8;
                    }
                    end = source + (count % 8);
                }

                /* copy the remaining single bytes */
				while (source < end)
				{
					*dest = *source;
					source++;
					dest++;
				}
			}
		}
	}
}
