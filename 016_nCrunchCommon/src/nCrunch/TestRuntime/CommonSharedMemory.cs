/*
 * Wraps a named Windows shared-memory mapping backed by the paging file and exposes raw reads and
 * writes at byte offsets into it. The constructor creates the mapping, maps a view of it and keeps
 * a base pointer that every read and write method offsets from. Only WriteUInt32Array checks the
 * end of the buffer. Dispose unmaps the view and closes the mapping handle.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace nCrunch.TestRuntime
{
    public class CommonSharedMemory : IDisposable
	{
		private IntPtr _file;
		private IntPtr _view;
        private unsafe byte* _bufferBase;
	    private int _bufferSizeInBytes;

        public unsafe CommonSharedMemory(string name, int bufferSizeInBytes)
        {
	        // A zero size is raised to one byte so the mapping always has at least one byte.
	        if (bufferSizeInBytes == 0)
	            bufferSizeInBytes = 1;
	        _bufferSizeInBytes = bufferSizeInBytes;
            // A file handle of -1 backs the mapping with the paging file rather than a disk file;
            // the name lets other processes open the same memory.
            _file = Win32.CreateFileMapping(new IntPtr(-1), null, 0x04, 0, bufferSizeInBytes, name);
	        handlePossibleError(_file, "CreateFileMapping error when processing mapping: " + name + " buffer size: " + bufferSizeInBytes + " error: ");

            _view = Win32.MapViewOfFile(_file, 0x02, 0, 0, UIntPtr.Zero);
			handlePossibleError(_view, "MapViewOfFile error: ");

            _bufferBase = (byte*)_view.ToPointer();
        }

	    private void handlePossibleError(IntPtr handle, string apiDetails)
	    {
			// The last error is read straight after the API call, before any other call can
			// overwrite it.
			int error = Marshal.GetLastWin32Error();
			// An exception is thrown only when the handle is invalid and an error code is also
			// set.
			if (isInvalid(handle) && error != 0)
				throw new Exception(apiDetails + error);
	    }

	    private bool isInvalid(IntPtr handle)
	    {
		    // Both zero and -1 count as failed handles.
		    return handle == IntPtr.Zero || handle == new IntPtr(-1);
	    }

	    /// <summary>
	    /// No bounds check is made; callers must keep the position inside the buffer.
	    /// </summary>
	    public unsafe byte* GetPointerAt(int position)
        {
            return _bufferBase + position;
        }

        public unsafe void CopyRawBytes(int offset, byte* source, int count)
        {
            var dest = _bufferBase;
            dest += offset;

            // Copies one byte at a time; a count of zero or less copies nothing.
            for (; count > 0; count--)
            {
                *dest = *source;
                dest++;
                source++;
            }
        }

        public unsafe void WriteString(int offset, string value)
        {
            fixed (char* fixedValue = value)
            {
                // Each UTF-16 char takes two bytes, so "ab" writes 4 bytes, with no length prefix
                // or terminator.
                var bytes = value.Length*2;
                CopyRawBytes(offset, (byte*) fixedValue, bytes);
                offset += bytes;
            }
        }

        [DebuggerStepThrough]
        public unsafe void WriteUInt32(int offset, UInt32 value)
        {
            *((int*) (_bufferBase + offset)) = (int) value;
        }

        public unsafe void WriteInt32(int offset, int value)
        {
            *((int*) (_bufferBase + offset)) = value;
        }

        public unsafe void WriteInt64(int offset, long value)
        {
            *((long*)(_bufferBase + offset)) = value;
        }

        public unsafe void WriteByte(int offset, byte value)
        {
            _bufferBase[offset] = value;
        }

        [DebuggerStepThrough]
        public unsafe uint ReadUInt32(int offset)
        {
            return *((uint*)(_bufferBase + offset));
        }

        public unsafe int ReadInt32(int offset)
        {
            return *((int*)(_bufferBase + offset));
        }

        public unsafe byte ReadByte(int offset)
        {
            return (_bufferBase[offset]);
        }

        public unsafe void WriteUInt32Array(int offset, UInt32[] array)
        {
            var bufferSize = array.Length*4;
            // For example, offset 8 with 3 elements gives 8 + 12 = 20, which may equal but not
            // exceed the buffer size.
            var lastByteWritten = offset + bufferSize;

            if (lastByteWritten > _bufferSizeInBytes)
                throw new Exception("Attempted to write data beyond the end of the shared memory buffer (" + lastByteWritten + " > " + _bufferSizeInBytes + ")");

            var target = _bufferBase + offset;

            // Pinning stops the array from moving while memcpy reads it.
            fixed (void* bufferRoot = array)
            {
                Win32.memcpy(new IntPtr(target), new IntPtr(bufferRoot), new UIntPtr((UInt32)bufferSize));
            }
        }

        public unsafe void WriteBoolArray(int offset, bool[] array)
        {
            var target = _bufferBase + offset;

            fixed (void* bufferRoot = array)
            {
                // Each element of a bool array takes one byte, so the length is the byte count.
                Win32.memcpy(new IntPtr(target), new IntPtr(bufferRoot), new UIntPtr((UInt32)array.Length));
            }
        }

		#region IDisposable Members

		public void Dispose()
		{
			Win32.UnmapViewOfFile(_view);
			Win32.CloseHandle(_file);
		}

		#endregion
	}
}
