/*
 * Holds a pixel buffer together with its width and height. Size is the logical length and can be
 * smaller than the array, which lets the buffer be reused. DeepClone copies the bytes into a new
 * array.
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
        /// Allocates only when the array is too small. With 100 bytes, CheckSizeBytes(60) keeps the
        /// array and sets Size to 60, while CheckSizeBytes(200) replaces it with a new zeroed array
        /// and loses the old contents.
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
                Bytes = Bytes.ToArray(),
                Width = Width,
                Height = Height,
                Size = Size
            };
        }
    }
}
