using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace nCrunch.TaskRunner.Ipc.Fast
{
	/// <summary>
	/// The kernel32 file mapping calls of the fast IPC, done with System.IO.MemoryMappedFiles so that they also run under Mono
	/// and .NET on Linux, where named mappings are not shared between processes. A mapping is a file named after it in a
	/// directory under the temp path; both processes map the same file. Handles are keys of this class's tables.
	/// </summary>
	public static unsafe class Win32
	{
		public const uint PAGE_READWRITE = 0x04;
		public const uint FILE_MAP_WRITE = 0x02;
		public const uint FILE_MAP_READ = 0x04;

		public static readonly string SharedFileDirectory = Path.Combine(Path.GetTempPath(), "nCrunch.Ipc");

		private static readonly Dictionary<IntPtr, IDisposable> _handles = new Dictionary<IntPtr, IDisposable>();
		private static int _lastHandle;

		public static IntPtr CreateFileMapping(IntPtr file, object attributes, uint protect, uint maximumSizeHigh, uint maximumSizeLow, string name)
		{
			return addHandle(new IntPtr(Interlocked.Increment(ref _lastHandle)), OpenSharedFile(name, maximumSizeLow));
		}

		public static IntPtr OpenFileMapping(uint desiredAccess, bool inheritHandle, string name)
		{
			return addHandle(new IntPtr(Interlocked.Increment(ref _lastHandle)), OpenSharedFile(name, 0));
		}

		public static IntPtr MapViewOfFile(IntPtr fileMapping, uint desiredAccess, uint fileOffsetHigh, uint fileOffsetLow, UIntPtr numberOfBytesToMap)
		{
			MemoryMappedViewAccessor view;
			lock (_handles)
				view = ((MemoryMappedFile) _handles[fileMapping]).CreateViewAccessor();

			byte* pointer = null;
			view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
			return addHandle(new IntPtr(pointer), view);
		}

		public static bool UnmapViewOfFile(IntPtr baseAddress)
		{
			var view = (MemoryMappedViewAccessor) removeHandle(baseAddress);
			if (view == null)
				return false;

			view.SafeMemoryMappedViewHandle.ReleasePointer();
			view.Dispose();
			return true;
		}

		public static bool CloseHandle(IntPtr handle)
		{
			var mapping = removeHandle(handle);
			mapping?.Dispose();
			return mapping != null;
		}

		/// <summary>
		/// Opens the file standing for a named object, creating it with the given size (zero: the size it has).
		/// </summary>
		public static MemoryMappedFile OpenSharedFile(string name, long capacity)
		{
			Directory.CreateDirectory(SharedFileDirectory);
			return MemoryMappedFile.CreateFromFile(getSharedFilePath(name), FileMode.OpenOrCreate, null, capacity, MemoryMappedFileAccess.ReadWrite);
		}

		/// <summary>
		/// Once both ends of a map have opened its mapping and events ("Kind_mapName"), their names are no longer needed: the
		/// files go, while the open mappings stay shared.
		/// </summary>
		public static void DeleteSharedFiles(string mapName)
		{
			var mapFile = getSharedFilePath(mapName);
			File.Delete(mapFile);
			foreach (var eventFile in Directory.GetFiles(SharedFileDirectory, "*_" + Path.GetFileName(mapFile)))
				File.Delete(eventFile);
		}

		private static string getSharedFilePath(string name)
		{
			return Path.Combine(SharedFileDirectory, name.Replace("Global\\", "").Replace('\\', '_').Replace('/', '_'));
		}

		private static IntPtr addHandle(IntPtr handle, IDisposable target)
		{
			lock (_handles)
				_handles[handle] = target;
			return handle;
		}

		private static IDisposable removeHandle(IntPtr handle)
		{
			lock (_handles)
			{
				IDisposable target;
				if (_handles.TryGetValue(handle, out target))
					_handles.Remove(handle);
				return target;
			}
		}
	}
}
