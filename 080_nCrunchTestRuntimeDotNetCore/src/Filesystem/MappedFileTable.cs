using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace nCrunch.TestRuntime.DotNetCore.Filesystem
{
    /// <summary>
    /// Keeps the open files, mappings and views behind the handles that Win32 hands out, using the
    /// framework's memory mapped files so the runtime also works where kernel32 is absent (Mono).
    /// A named mapping with no file behind it is shared by everything that opens the same name.
    /// </summary>
    internal static unsafe class MappedFileTable
    {
        private static readonly Dictionary<IntPtr, IDisposable> _handles = new Dictionary<IntPtr, IDisposable>();
        private static readonly Dictionary<IntPtr, MemoryMappedViewAccessor> _views = new Dictionary<IntPtr, MemoryMappedViewAccessor>();
        private static long _lastHandle;

        public static IntPtr OpenFile(string filePath, bool openAlways)
        {
            var stream = new FileStream(filePath, openAlways ? FileMode.OpenOrCreate : FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            return addHandle(stream);
        }

        /// <summary>
        /// A file handle of -1 asks for memory with no file behind it. A size of zero maps the whole
        /// file.
        /// </summary>
        public static IntPtr CreateMapping(IntPtr fileHandle, long size, string name)
        {
            MemoryMappedFile mapping;
            if (fileHandle == new IntPtr(-1))
            {
                mapping = name == null
                    ? MemoryMappedFile.CreateNew(null, size)
                    : MemoryMappedFile.CreateOrOpen(name, size);
            }
            else
            {
                var stream = (FileStream) getHandle(fileHandle);
                // Like CreateFileMapping, a mapping larger than the file grows the file.
                if (size == 0)
                    size = stream.Length;
                else if (stream.Length < size)
                    stream.SetLength(size);
                mapping = MemoryMappedFile.CreateFromFile(stream, name, size, MemoryMappedFileAccess.ReadWrite, null, HandleInheritability.None, true);
            }

            return addHandle(mapping);
        }

        public static IntPtr MapView(IntPtr mappingHandle, long size)
        {
            var accessor = ((MemoryMappedFile) getHandle(mappingHandle)).CreateViewAccessor(0, size);
            byte* pointer = null;
            accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
            var view = new IntPtr(pointer + accessor.PointerOffset);

            lock (_handles)
                _views[view] = accessor;

            return view;
        }

        public static bool FlushView(IntPtr view)
        {
            MemoryMappedViewAccessor accessor;
            lock (_handles)
                _views.TryGetValue(view, out accessor);

            if (accessor == null)
                return false;

            accessor.Flush();
            return true;
        }

        public static bool UnmapView(IntPtr view)
        {
            MemoryMappedViewAccessor accessor;
            lock (_handles)
            {
                if (!_views.TryGetValue(view, out accessor))
                    return false;
                _views.Remove(view);
            }

            accessor.SafeMemoryMappedViewHandle.ReleasePointer();
            accessor.Dispose();
            return true;
        }

        public static bool Close(IntPtr handle)
        {
            IDisposable target;
            lock (_handles)
            {
                if (!_handles.TryGetValue(handle, out target))
                    return false;
                _handles.Remove(handle);
            }

            target.Dispose();
            return true;
        }

        private static IntPtr addHandle(IDisposable target)
        {
            lock (_handles)
            {
                var handle = new IntPtr(++_lastHandle);
                _handles[handle] = target;
                return handle;
            }
        }

        private static IDisposable getHandle(IntPtr handle)
        {
            lock (_handles)
            {
                IDisposable target;
                if (!_handles.TryGetValue(handle, out target))
                    throw new ArgumentException("Unknown handle " + handle);
                return target;
            }
        }
    }
}
