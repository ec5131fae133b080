using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using nCrunch.Common.Logging;

namespace nCrunch.Common.IO
{
    /// <summary>
    /// Base of FilePath and DirectoryPath: holds one absolute path string. Two paths are equal when
    /// they are of the same kind and their text matches ignoring case, as on Windows file systems.
    /// Both separators are accepted when a path is split into segments.
    /// </summary>
    [Serializable]
    public abstract partial class DiskPath : IDisposable, IComparable<DiskPath>, IComparable
    {
        protected static readonly char[] _separators = { '\\', '/' };

        protected string _path;

        protected DiskPath()
        {
        }

        protected DiskPath(string absolutePath, bool isAbsolutePathChecked)
        {
            _path = absolutePath;
        }

        public string AbsolutePath
        {
            get { return _path; }
        }

        public abstract DirectoryPath Directory { get; }

        public abstract bool Exists();

        public abstract void Dispose();

        /// <summary>
        /// The drive or share the path lives on, e.g. "C:\" or "\\SERVER\SHARE\"; upper case so two
        /// roots compare equal with a plain string comparison.
        /// </summary>
        public string Root
        {
            get { return GetRoot(_path); }
        }

        /// <summary>
        /// The last segment of the path: the file name for a file, the folder name for a directory.
        /// </summary>
        public string GetName()
        {
            var segments = GetSegments(_path);
            return segments[segments.Length - 1];
        }

        /// <summary>
        /// Number of segments including the root, so C:\a\b has three.
        /// </summary>
        public int GetNumberOfDirectories()
        {
            return GetSegments(_path).Length;
        }

        /// <summary>
        /// The path of this file or directory seen from the given directory, e.g. C:\s\p\a.csproj
        /// relative to C:\s\q is ..\p\a.csproj. On another root no relative path exists, so the
        /// absolute path is returned.
        /// </summary>
        public string MakeRelativeTo(DirectoryPath directory)
        {
            if (!string.Equals(Root, directory.Root, StringComparison.Ordinal))
                return _path;

            var segments = GetSegments(_path);
            var directorySegments = GetSegments(directory.AbsolutePath);
            var common = countCommonSegments(segments, directorySegments);

            var relativeSegments = Enumerable.Repeat("..", directorySegments.Length - common).Concat(segments.Skip(common));
            return string.Join(GetSeparator(_path).ToString(), relativeSegments.ToArray());
        }

        /// <summary>
        /// True when this path lies below the directory; a directory is not contained in itself.
        /// </summary>
        public bool IsContainedInDirectory(DirectoryPath directory)
        {
            if ((object)directory == null)
                return false;

            var segments = GetSegments(_path);
            var directorySegments = GetSegments(directory.AbsolutePath);

            return segments.Length > directorySegments.Length && countCommonSegments(segments, directorySegments) == directorySegments.Length;
        }

        public bool IsUnderSystemPath()
        {
            return IsContainedInDirectory(DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.Windows));
        }

        /// <summary>
        /// Moves the path from one base directory to another keeping its position relative to the
        /// base, e.g. C:\src\p\a.cs from C:\src to D:\ws gives D:\ws\p\a.cs. Paths outside the base
        /// keep their ..\ climb.
        /// </summary>
        protected string DoRebase(DirectoryPath originalBase, DirectoryPath newBase)
        {
            if (!string.Equals(Root, originalBase.Root, StringComparison.Ordinal))
                throw new IOException("Cannot rebase " + _path + " from " + originalBase + " as they are on different roots");

            return CombineAndNormalise(newBase.AbsolutePath, MakeRelativeTo(originalBase));
        }

        /// <summary>
        /// Runs the action, retrying every 200 ms while the file system reports the path as in use.
        /// Zero or a negative number of seconds retries forever, as with FilePath.OpenWithLockWait.
        /// </summary>
        protected void performActionWithLockWait(Action action, string actionDescription, int secondsToTryUntilFail)
        {
            var retryUntilTime = secondsToTryUntilFail > 0 ? DateTime.Now.AddSeconds(secondsToTryUntilFail) : DateTime.MaxValue;
            var hasLoggedFailure = false;

            while (true)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    if (DateTime.Now >= retryUntilTime)
                        throw new IOException("Unable to " + actionDescription + ".  Is it locked by another process?", e);

                    if (!hasLoggedFailure)
                    {
                        hasLoggedFailure = true;
                        Logger.LogLine("Failed to {0} because of exception '{1}'.  Will continue to retry until the file is available", actionDescription, e.Message);
                    }

                    Thread.Sleep(200);
                }
            }
        }

        protected static string replaceEnvironmentVariables(string path)
        {
            return path.IndexOf('%') < 0 ? path : Environment.ExpandEnvironmentVariables(path);
        }

        /// <summary>
        /// A drive path (C:\x), a UNC path (\\server\x) or a path from the root of the current
        /// platform's file system.
        /// </summary>
        protected static bool isRooted(string path)
        {
            return (path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0])) || path.StartsWith("\\\\") || path.StartsWith("//") || Path.IsPathRooted(path);
        }

        internal static string GetRoot(string path)
        {
            if (path.Length >= 2 && path[1] == ':')
                return char.ToUpperInvariant(path[0]) + ":\\";

            if (path.StartsWith("\\\\") || path.StartsWith("//"))
            {
                var segments = path.Split(_separators, StringSplitOptions.RemoveEmptyEntries);
                return "\\\\" + string.Join("\\", segments.Take(2).ToArray()).ToUpperInvariant() + "\\";
            }

            return path.Length > 0 && Array.IndexOf(_separators, path[0]) >= 0 ? path.Substring(0, 1) : string.Empty;
        }

        /// <summary>
        /// '/' for a path from the Unix root, so native paths stay native; '\\' otherwise.
        /// </summary>
        internal static char GetSeparator(string path)
        {
            return isUnixRooted(path) ? '/' : '\\';
        }

        /// <summary>
        /// Appends a name to a directory path with the separator that path uses.
        /// </summary>
        internal static string Combine(string directoryPath, string name)
        {
            return directoryPath.TrimEnd(_separators) + GetSeparator(directoryPath) + name;
        }

        private static bool isUnixRooted(string path)
        {
            return path.StartsWith("/") && !path.StartsWith("//");
        }

        /// <summary>
        /// Splits a path into its segments; a UNC path's server and share form its first segment, a
        /// Unix path's root "/", so that every path starts with its root.
        /// </summary>
        internal static string[] GetSegments(string path)
        {
            var segments = path.Split(_separators, StringSplitOptions.RemoveEmptyEntries);

            if ((path.StartsWith("\\\\") || path.StartsWith("//")) && segments.Length >= 2)
                return new[] { "\\\\" + segments[0] + "\\" + segments[1] }.Concat(segments.Skip(2)).ToArray();

            if (isUnixRooted(path))
                return new[] { "/" }.Concat(segments).ToArray();

            return segments;
        }

        /// <summary>
        /// Joins a relative path onto an absolute one and collapses "." and ".." segments without
        /// touching the file system; ".." never climbs above the root.
        /// </summary>
        internal static string CombineAndNormalise(string absolutePath, string relativePath)
        {
            var result = new List<string>(GetSegments(absolutePath));
            var rootSegmentCount = result.Count > 0 ? 1 : 0;

            foreach (var segment in relativePath.Split(_separators, StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment == ".")
                    continue;

                if (segment == "..")
                {
                    if (result.Count > rootSegmentCount)
                        result.RemoveAt(result.Count - 1);
                }
                else
                    result.Add(segment);
            }

            if (isUnixRooted(absolutePath))
                return "/" + string.Join("/", result.Skip(1).ToArray());

            return string.Join("\\", result.ToArray());
        }

        private static int countCommonSegments(string[] segments, string[] otherSegments)
        {
            var common = 0;
            while (common < segments.Length && common < otherSegments.Length && string.Equals(segments[common], otherSegments[common], StringComparison.OrdinalIgnoreCase))
                common++;

            return common;
        }

        public override bool Equals(object obj)
        {
            var other = obj as DiskPath;
            if ((object)other == null || other.GetType() != GetType())
                return false;

            return string.Equals(_path, other._path, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return _path == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(_path);
        }

        public static bool operator ==(DiskPath pathA, DiskPath pathB)
        {
            if (ReferenceEquals(pathA, null))
                return ReferenceEquals(pathB, null);

            return pathA.Equals(pathB);
        }

        public static bool operator !=(DiskPath pathA, DiskPath pathB)
        {
            return !(pathA == pathB);
        }

        public int CompareTo(DiskPath other)
        {
            if (ReferenceEquals(other, null))
                return 1;

            return string.Compare(_path, other._path, StringComparison.OrdinalIgnoreCase);
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as DiskPath);
        }

        public override string ToString()
        {
            return _path;
        }
    }
}
