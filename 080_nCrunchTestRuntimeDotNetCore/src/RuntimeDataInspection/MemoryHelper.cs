using System;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
    /// <summary>
    /// Raw copies into RDI records, for data capturers that write a whole buffer at once (an encoded image, the
    /// characters of a message).
    /// </summary>
    public static unsafe class MemoryHelper
    {
        public static void CopyMemory(byte* source, byte* destination, int count)
        {
            Buffer.MemoryCopy(source, destination, count, count);
        }
    }
}
