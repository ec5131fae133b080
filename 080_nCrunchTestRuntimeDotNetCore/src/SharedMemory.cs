using System;

namespace nCrunch.TestRuntime.DotNetCore
{
    /// <summary>
    /// Manages shared memory for execution data methods
    /// </summary>
    public class SharedMemory : IDisposable
    {
        private IntPtr _file;
        private IntPtr _view;
        private unsafe byte* _bufferBase;
        private int _bufferSizeInBytes;

        /// <summary>
        /// Initializes a new instance of the <see cref="SharedMemory"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="bufferSizeInBytes">The buffer size in bytes.</param>
        public unsafe SharedMemory(string name, int bufferSizeInBytes)
        {
            // CreateFileMapping with a zero size and no backing file fails, so the minimum is one
            // byte.
            if (bufferSizeInBytes == 0)
            {
                // Avoid weird boundary conditions by always allocating at least one byte
                bufferSizeInBytes = 1;
            }

            _bufferSizeInBytes = bufferSizeInBytes;

            // A handle of -1 requests a mapping backed by the system paging file rather than a
            // disk file. A mapping that already exists with this name is opened instead, so
            // separate processes share one buffer.
            _file = Win32.CreateFileMapping(new IntPtr(-1), null, (uint) Win32.FileProtection.PageReadwrite, 0,
                                            bufferSizeInBytes, name);
            handlePossibleError(_file,
                                "CreateFileMapping error when processing mapping: " + name + " buffer size: " +
                                bufferSizeInBytes + " error: ");

            // A zero length maps the whole mapping, which has the size passed to
            // CreateFileMapping.
            _view = Win32.MapViewOfFile(_file, (uint) Win32.FileAccess.FILE_MAP_WRITE, 0, 0, UIntPtr.Zero);
            handlePossibleError(_view, "MapViewOfFile error: ");

            // All reads and writes go through this pointer relative to the view start. It stays
            // valid until Dispose unmaps the view.
            _bufferBase = (byte*) _view.ToPointer();
        }

        private void handlePossibleError(IntPtr handle, string apiDetails)
        {
            if (isInvalid(handle))
            {
                throw new Exception(apiDetails + " (unavailable)");
            }
        }

        private bool isInvalid(IntPtr handle)
        {
            // The two invalid forms differ by API: CreateFileMapping and MapViewOfFile return zero
            // on failure, while -1 is the invalid-handle value.
            return handle == IntPtr.Zero || handle == new IntPtr(-1);
        }

        /// <summary>
        /// Writes a UInt32 value to the buffer at the specified offset
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <param name="value">The value.</param>
        [System.Diagnostics.DebuggerStepThrough]
        public unsafe void WriteUInt32(int offset, uint value)
        {
            (*((uint*) (_bufferBase + offset))) = value;
        }

        /// <summary>
        /// Writes the byte value to the buffer at the specified offset
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <param name="value">The value.</param>
        public unsafe void WriteByte(int offset, byte value)
        {
            (*(_bufferBase + offset)) = value;
        }

        /// <summary>
        /// Reads a UInt32 value from the buffer at the specified offset
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <returns></returns>
        [System.Diagnostics.DebuggerStepThrough]
        public unsafe uint ReadUInt32(int offset)
        {
            // Like the other single-value accessors, no bounds check is done. The caller keeps
            // offset plus the value size within the buffer.
            return (*((uint*) (_bufferBase + offset)));
        }

        /// <summary>
        /// Reads the byte value from the buffer at the specified offset
        /// </summary>
        /// <param name="offset">The offset.</param>
        public unsafe byte ReadByte(int offset)
        {
            return _bufferBase[offset];
        }

        /// <summary>
        /// Writes a block of UInt32 values into the buffer at the specified offset
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <param name="array">The array.</param>
        public unsafe void WriteUInt32Array(int offset, uint[] array)
        {
            // Bytes to copy, four per element. An array of 10 at offset 8 needs bytes up to 48.
            var sizeInBytes = (array.Length*sizeof (uint));

            var bufferEnd = offset + sizeInBytes;
            if (bufferEnd > _bufferSizeInBytes)
            {
                throw new Exception("Attempted to write data beyond the end of the shared memory buffer (" +
                                    bufferEnd + " > " + _bufferSizeInBytes + ")");
            }

            var writePosition = _bufferBase + offset;

            // Pins the managed array so the garbage collector cannot move it during the native
            // copy.
            fixed (void* arrayPtr = array)
            {
                Win32.memcpy(new IntPtr(writePosition), new IntPtr(arrayPtr), new UIntPtr((uint) sizeInBytes));
            }
        }

        /// <summary>
        /// Writes a block of boolean values into the buffer at the specified offset
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <param name="array">The array.</param>
        public unsafe void WriteBoolArray(int offset, bool[] array)
        {
            var writePosition = _bufferBase + offset;

            fixed (void* arrayPtr = array)
            {
                // Copies one byte per element, which relies on bool occupying one byte in managed
                // arrays.
                Win32.memcpy(new IntPtr(writePosition), new IntPtr(arrayPtr), new UIntPtr((uint) array.Length));
            }
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            // The view is unmapped before the mapping handle is closed. The pointer must not be
            // used afterwards.
            Win32.UnmapViewOfFile(_view);
            Win32.CloseHandle(_file);
        }
    }
}
