/*
 * Creates a named memory mapping through the Win32 wrappers, maps a view of it and hands the
 * view's start and size to fields of the MemoryOperator base, whose read and write methods then
 * work on that view. Construction does not finish until every byte of the view has been read
 * without error, and Dispose unmaps the view before closing the mapping handle.
 */
using System;
using System.Runtime.InteropServices;

namespace nCrunch.TestRuntime.DotNetCore
{
    public unsafe class RuntimeSharedMemory : MemoryOperator, IDisposable
    {
        private IntPtr _file;
        private IntPtr _view;

        public RuntimeSharedMemory(string name, int bufferSizeInBytes)
        {
            // A zero size becomes 1, so the mapping always has at least one usable byte.
            if (bufferSizeInBytes == 0)
                bufferSizeInBytes = 1;

            _bufferSizeInBytes = bufferSizeInBytes;
            // The mapping is requested 1024 bytes larger than the buffer, with the high size word
            // 0; a 400 byte buffer asks for 1424.
            _file = Win32.CreateFileMapping(new IntPtr(-1), null, (uint) Win32.MemoryOptions.PAGE_READWRITE, 0, (uint) bufferSizeInBytes + 1024, name);
            handlePossibleError(_file, $"CreateFileMapping error when processing mapping: {name} buffer size: {bufferSizeInBytes} error: ");

            _view = Win32.MapViewOfFile(_file, 2, 0, 0, UIntPtr.Zero);
            handlePossibleError(_view, $"MapViewOfFile error (size = {bufferSizeInBytes}): ");

            _bufferBase = (byte*) _view.ToPointer();

            var retry = 0;
            // A failed pass is retried at once with no delay; the 1,000,000th failed pass throws.
            while (!tryVerifyMemory(_bufferBase, _bufferSizeInBytes))
            {
                retry++;
                if (retry == 1000000)
                    throw new Exception("Unable to access shared memory");
            }
        }

        private bool tryVerifyMemory(byte* memory, int count)
        {
            try
            {
                for (var i = 0; i < count; i++ )
                {
                    var bufferByte = *memory;
                    memory++;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Throws only when the handle is 0 or -1 and the last Win32 error is nonzero, and the
        /// error code is appended to the message.
        /// </summary>
        private void handlePossibleError(IntPtr handle, string apiDetails)
        {
            var error = Marshal.GetLastWin32Error();
            if (isInvalid(handle) && error != 0)
                throw new Exception(apiDetails + error );
        }

        private bool isInvalid(IntPtr handle)
        {
            return (handle == IntPtr.Zero || handle == new IntPtr(-1));
        }
            
        public void Dispose()
        {
            Win32.UnmapViewOfFile(_view);
            Win32.CloseHandle(_file);
        }
    }
}
