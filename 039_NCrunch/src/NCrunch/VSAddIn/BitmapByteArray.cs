/*
 * Holds a reusable byte buffer for bitmap data, with its width, its height and the count of bytes
 * in use.
 */
using System.Linq;

namespace nCrunch.VSAddIn
{
    public class BitmapByteArray
    {
        public BitmapByteArray()
        {
            Bytes = new byte[0];
        }

        public BitmapByteArray(int size)
        {
            Bytes = new byte[size];
            Size = size;
        }

        public BitmapByteArray(byte[] bytes)
        {
            Bytes = bytes;
            Size = bytes.Length;
        }

        public byte[] Bytes { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Size { get; set; }

        /// <summary>
        /// Reallocates only when the buffer is too small, and then drops its contents. Otherwise
        /// the buffer is kept, so Size can be less than Bytes.Length: a 100-byte buffer asked for
        /// 40 keeps 100 bytes and sets Size to 40.
        /// </summary>
        public void CheckSizeBytes(int size)
        {
            if (Bytes.Length < size)
            {
                Bytes = new byte[size];
            }
            Size = size;
        }

        public BitmapByteArray DeepClone()
        {
            return new BitmapByteArray
            {
                Bytes  = Bytes.ToArray(),
                Width  = Width,
                Height = Height,
                Size   = Size
            };
        }

    }
}
