/*
 * Wrappers with Win32 names and signatures: file, mapping and view calls forward to
 * MappedFileTable, and process, time, environment and memory copy calls go to the framework. The
 * file calls drop most of their arguments, so only the values each body passes on have any effect.
 */
using System;
using System.Diagnostics;
using System.Threading;
using nCrunch.TestRuntime.Filesystem;

namespace nCrunch.TestRuntime
{
    /// <summary>
    /// The operating system calls the runtime makes, in their Win32 shape. Files and mappings go
    /// through the framework's memory mapped files, so the same code runs under Mono.
    /// </summary>
    [DebuggerStepThrough]
    internal static class Win32
    {
        public enum MemoryOptions : uint
        {
            PAGE_READWRITE = 0x04
        }

        [Flags]
        public enum EFileAccess : uint
        {
            FILE_READ_DATA = 0x0001,
            FILE_WRITE_DATA = 0x0002,
            FILE_APPEND_DATA = 0x0004,
            FILE_READ_EA = 0x0008,
            FILE_WRITE_EA = 0x0010,
            FILE_READ_ATTRIBUTES = 0x0080,
            FILE_WRITE_ATTRIBUTES = 0x0100,
            ReadControl = 0x00020000,
            Synchronize = 0x00100000
        }

        [Flags]
        public enum EFileShare : uint
        {
            None = 0,
            Read = 1,
            Write = 2
        }

        /// <summary>
        /// CreateFileW passes true to OpenFile for OpenAlways and false for any other disposition.
        /// </summary>
        public enum ECreationDisposition : uint
        {
            OpenExisting = 3,
            OpenAlways = 4
        }

        [Flags]
        public enum EFileAttributes : uint
        {
            Normal = 0x80
        }

        public static IntPtr CreateFileW(string fileName, EFileAccess desiredAccess, EFileShare shareMode, IntPtr securityAttributes, ECreationDisposition creationDisposition, EFileAttributes flagsAndAttributes, IntPtr templateFile)
        {
            return MappedFileTable.OpenFile(fileName, creationDisposition == ECreationDisposition.OpenAlways);
        }

        public static IntPtr CreateFileMapping(IntPtr file, object fileMappingAttributes, uint protect, uint maximumSizeHigh, long maximumSizeLow, string name)
        {
            // Joins the high and low halves into one size: high 1, low 16 gives 4294967312.
            return MappedFileTable.CreateMapping(file, ((long) maximumSizeHigh << 32) | maximumSizeLow, name);
        }

        /// <summary>
        /// Access and offset arguments are dropped; MapView receives only the mapping and the byte
        /// count.
        /// </summary>
        public static IntPtr MapViewOfFile(IntPtr fileMappingObject, uint desiredAccess, uint fileOffsetHigh, uint fileOffsetLow, UIntPtr numberOfBytesToMap)
        {
            return MappedFileTable.MapView(fileMappingObject, (long) numberOfBytesToMap.ToUInt64());
        }

        public static bool FlushViewOfFile(IntPtr baseAddress, uint numberOfBytesToFlush)
        {
            // The byte count is not passed on; FlushView gets only the base address.
            return MappedFileTable.FlushView(baseAddress);
        }

        public static bool UnmapViewOfFile(IntPtr baseAddress)
        {
            return MappedFileTable.UnmapView(baseAddress);
        }

        public static bool CloseHandle(IntPtr handle)
        {
            return MappedFileTable.Close(handle);
        }

        public static uint GetTickCount()
        {
            // Environment.TickCount goes negative after about 24.9 days of uptime; the cast keeps
            // its bits, giving an unsigned count that wraps at 2^32 milliseconds.
            return (uint) Environment.TickCount;
        }

        public static void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        public static uint GetCurrentProcessId()
        {
            return (uint) Process.GetCurrentProcess().Id;
        }

        public static string GetEnvironmentVariable(string name)
        {
            return Environment.GetEnvironmentVariable(name);
        }

        public static bool SetEnvironmentVariable(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value);
            // Environment.SetEnvironmentVariable returns nothing and throws on failure, so
            // reaching this line means success.
            return true;
        }

        public static unsafe IntPtr memcpy(IntPtr destination, IntPtr source, UIntPtr count)
        {
            // MemoryCopy takes the source first, then a destination capacity and the byte count;
            // passing the count as both keeps its capacity check from failing.
            Buffer.MemoryCopy(source.ToPointer(), destination.ToPointer(), (long) count.ToUInt64(), (long) count.ToUInt64());
            return destination;
        }
    }
}
