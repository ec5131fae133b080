/*
 * Decodes values from a byte buffer that may still be incomplete, tracking its own Cursor instead
 * of the stream Position. Each TryEnsure method returns false without moving Cursor when fewer
 * bytes than needed lie past Cursor, so the caller can retry after more bytes arrive. A value
 * already held in the caller's nullable is not reread, but Cursor still advances by its width.
 * That way a sequence of calls replayed from the same starting Cursor stays aligned.
 */
using System;
using System.IO;

namespace nCrunch.Core.Grid.Connectivity
{
    public class AccumulatingMemoryStream : MemoryStream
    {
        public int Cursor { get; set; }

        public bool TryEnsureByteIsRead(ref byte? byteValue)
        {
            if (!byteValue.HasValue)
            {
                if (RequiresBytes(1))
                    return false;

                byteValue = ReadByte();
            }

            Cursor++;
            return true;
        }

        public bool TryEnsureIntIsRead(ref int? intValue)
        {
            if (!intValue.HasValue)
            {
                if (RequiresBytes(4))
                    return false;

                intValue = ReadInt32();
            }

            Cursor += 4;
            return true;
        }

        public bool TryEnsureLongIsRead(ref long? longValue)
        {
            if (!longValue.HasValue)
            {
                if (RequiresBytes(8))
                    return false;

                longValue = ReadInt64();
            }

            Cursor += 8;
            return true;
        }

        public bool TryEnsureBytesAreRead(ref byte[] bytes, int? length)
        {
            if (bytes == null)
            {
                // length is read with .Value here and below, so it must carry a value.
                if (RequiresBytes(length.Value))
                    return false;

                bytes = GetBytes(length.Value);
            }

            Cursor += length.Value;
            return true;
        }

        private bool RequiresBytes(int bytesToRead)
        {
            // Compares against Length, the count of written bytes. For example, Length 10, Cursor
            // 7 and a 4-byte read give 3 < 4, so more bytes are required.
            return Length - Cursor < bytesToRead;
        }

        private byte[] GetBytes(int bytesToRead)
        {
            var bytes = new byte[bytesToRead];
            // GetBuffer returns the whole underlying array, which can be longer than Length;
            // RequiresBytes has already limited the copy to written bytes.
            Array.Copy(GetBuffer(), Cursor, bytes, 0, bytesToRead);
            return bytes;
        }

        /// <summary>
        /// Hides MemoryStream.ReadByte with a peek at Cursor that leaves Position unchanged.
        /// </summary>
        private new byte ReadByte()
        {
            return GetBuffer()[Cursor];
        }

        private int ReadInt32()
        {
            // BitConverter decodes in the machine's byte order.
            return BitConverter.ToInt32(GetBuffer(), Cursor);
        }

        private long ReadInt64()
        {
            return BitConverter.ToInt64(GetBuffer(), Cursor);
        }
    }
}
