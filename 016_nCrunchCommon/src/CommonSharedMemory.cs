/*
 * Creates a named shared-memory region backed by the paging file, maps a writable view of all of
 * it, and exposes it through an UnsafeBufferHandler. Dispose unmaps the view and closes the
 * mapping, after which the pointer inside Handler is no longer valid.
 */
using System;
using nCrunch.Common.Buffering;
using nCrunch.TestRuntime.DotNetCore;

namespace nCrunch.Common
{
    public class CommonSharedMemory : IDisposable
    {
        private const int PageReadWrite = 4;
        private const int FileMapWrite = 2;

        private readonly IntPtr _file;
        private readonly IntPtr _view;

        public UnsafeBufferHandler Handler;

        public unsafe CommonSharedMemory(string name, int bufferSizeInBytes)
        {
            // A paging-file mapping cannot have a maximum size of zero, so a request for zero
            // bytes becomes one byte.
            if (bufferSizeInBytes == 0)
                bufferSizeInBytes = 1;

            _file = Win32.CreateFileMapping(new IntPtr(-1), null, PageReadWrite, 0, (uint)bufferSizeInBytes, name);
            handlePossibleError(_file, "CreateFileMapping error when processing mapping: " + name + " buffer size: " + bufferSizeInBytes + " error: ");
            
            _view = Win32.MapViewOfFile(_file, FileMapWrite, 0, 0, UIntPtr.Zero);
            handlePossibleError(_view, "MapViewOfFile error: ");

            var ptr = (byte*)_view.ToPointer();
            Handler = new UnsafeBufferHandler(ptr, bufferSizeInBytes);
        }

        private void handlePossibleError(IntPtr handle, string apiDetails)
        {
            var errorCode = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            // Throws only for an invalid handle, zero or -1, together with a non-zero last Win32
            // error, and appends that error code to the message.
            if (isInvalid(handle) && errorCode != 0)
                throw new Exception(apiDetails + errorCode);
        }

        private bool isInvalid(IntPtr handle)
        {
            return !(handle != IntPtr.Zero) || handle == new IntPtr(-1);
        }

        public void Dispose()
        {
            Win32.UnmapViewOfFile(_view);
            Win32.CloseHandle(_file);
        }
    }
}
