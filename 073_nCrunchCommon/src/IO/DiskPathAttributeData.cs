/*
 * Reads in one pass whether a path is a file or a directory, along with its size, times and
 * attributes. It checks for a file first and falls back to a directory.
 */
using System;
using System.IO;

namespace nCrunch.Common.IO
{
    /// <summary>
    /// A snapshot of a path's attributes read once from disk. Times are UTC file times, so two
    /// snapshots of an unchanged file give equal values.
    /// </summary>
    public struct DiskPathAttributeData
    {
        public readonly bool FileExists;
        public readonly bool DirectoryExists;
        public readonly long Size;
        public readonly long LastWriteTime;
        public readonly long CreationTime;
        public readonly FileAttributes Attributes;

        public DiskPathAttributeData(DiskPath path)
        {
            // A struct constructor must assign every field before any return; the zeros stand for
            // a missing path.
            FileExists = false;
            DirectoryExists = false;
            Size = 0;
            LastWriteTime = 0;
            CreationTime = 0;
            Attributes = 0;

            var file = new FileInfo(path.AbsolutePath);
            if (file.Exists)
            {
                FileExists = true;
                Size = file.Length;
                // ToFileTimeUtc gives 100-nanosecond ticks, so snapshots compare as plain longs.
                LastWriteTime = file.LastWriteTimeUtc.ToFileTimeUtc();
                CreationTime = file.CreationTimeUtc.ToFileTimeUtc();
                Attributes = file.Attributes;
                return;
            }

            // Size stays 0 for a directory.
            var directory = new DirectoryInfo(path.AbsolutePath);
            if (directory.Exists)
            {
                DirectoryExists = true;
                LastWriteTime = directory.LastWriteTimeUtc.ToFileTimeUtc();
                CreationTime = directory.CreationTimeUtc.ToFileTimeUtc();
                Attributes = directory.Attributes;
            }
        }

        public bool Exists
        {
            // True for either kind of entry.
            get { return FileExists || DirectoryExists; }
        }
    }
}
