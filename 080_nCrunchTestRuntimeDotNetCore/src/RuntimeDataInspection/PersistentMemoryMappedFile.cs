/*
 * Maps a disk file into memory through Win32 calls, so the MemoryOperator reads and writes go
 * straight to the file's pages. The constructor opens or creates the file, makes a read-write
 * mapping of fileSize bytes, maps a view of all of it and points _bufferBase at the view. Flush
 * and Dispose write the view back to disk.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	[DebuggerStepThrough]
	public class PersistentMemoryMappedFile : MemoryOperator, IDisposable
	{
		private const int PageReadWrite = 4;
		private const int FileMapWrite = 2;

		private IntPtr _fileMapping;
		private IntPtr _view;
		private IntPtr _file;
		private uint _fileSize;

		public unsafe PersistentMemoryMappedFile(string filePath, uint fileSize)
		{
			_fileSize = fileSize;

			_file = Win32.CreateFileW(
				filePath,
				Win32.EFileAccess.ReadControl | Win32.EFileAccess.Synchronize | Win32.EFileAccess.FILE_READ_DATA | Win32.EFileAccess.FILE_WRITE_DATA | Win32.EFileAccess.FILE_APPEND_DATA | Win32.EFileAccess.FILE_READ_EA | Win32.EFileAccess.FILE_WRITE_EA | Win32.EFileAccess.FILE_READ_ATTRIBUTES | Win32.EFileAccess.FILE_WRITE_ATTRIBUTES,
				Win32.EFileShare.Read | Win32.EFileShare.Write,
				IntPtr.Zero,
				Win32.ECreationDisposition.OpenAlways,
				Win32.EFileAttributes.Normal,
				IntPtr.Zero);

			handlePossibleError(_file, "CreateFile error (" + filePath + "): ");

			// The high size word is 0 and the low word is fileSize, so the mapping is fileSize
			// bytes. Windows grows a shorter file to that size.
			_fileMapping = Win32.CreateFileMapping(_file, null, PageReadWrite, 0, fileSize, null);
			handlePossibleError(_fileMapping, "Error opening mapping of size " + fileSize + " for file " + filePath + ".  CreateFileMapping error: ");

			_view = Win32.MapViewOfFile(_fileMapping, FileMapWrite, 0, 0, UIntPtr.Zero);
			handlePossibleError(_view, "MapViewOfFile error: ");
			_bufferBase = (byte*) _view.ToPointer();
		}

		private void handlePossibleError(IntPtr handle, string apiDetails)
		{
			var win32Error = Marshal.GetLastWin32Error();
			// Both tests are needed, because a valid handle can come back with a non-zero last
			// error, and that is not a failure here.
			if (isInvalid(handle) && win32Error != 0)
				throw new Exception(apiDetails + win32Error);
		}

		private bool isInvalid(IntPtr handle)
		{
			// CreateFile signals failure with -1, while the mapping calls return zero, so both
			// values count as invalid.
			return handle == IntPtr.Zero || handle == new IntPtr(-1);
		}

		public void Flush()
		{
			if (!Win32.FlushViewOfFile(_view, _fileSize))
				throw new Exception("Failed to flush " + _fileSize + " bytes: " + Marshal.GetLastWin32Error());
		}

		public void Dispose()
		{
			// The view is unmapped before the mapping and file handles are closed. Return values
			// are not checked here.
			Win32.FlushViewOfFile(_view, _fileSize);
			Win32.UnmapViewOfFile(_view);
			Win32.CloseHandle(_fileMapping);
			Win32.CloseHandle(_file);
		}
	}
}
