using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using nCrunch.Common.Serialization;

namespace nCrunch.Common.IO
{
    /// <summary>
    /// Wraps an absolute directory path, held without a trailing separator, so C:\a\ and C:\a are
    /// the same directory and a drive root is held as C:.
    /// </summary>
    [Serializable]
    public class DirectoryPath : DiskPath, ISelfSerializable
    {
        /// <summary>
        /// Used only by deserialization, which fills _path afterwards.
        /// </summary>
        private DirectoryPath()
        {
        }

        private DirectoryPath(string absoluteDirectoryPath, bool isAbsoluteDirectoryPathChecked = false) : base(trimTrailingSeparators(absoluteDirectoryPath), isAbsoluteDirectoryPathChecked)
        {
            if (!isAbsoluteDirectoryPathChecked && !IsValidAbsolutePath(absoluteDirectoryPath))
                throw new IOException("Directory path must be absolute with disk root: " + absoluteDirectoryPath);
        }

        public void Deserialize(DeserializationContext context)
        {
            _path = context.Reader.ReadString();
        }

        public void Serialize(SerializationContext context)
        {
            context.Writer.Write(_path);
        }

        public static DirectoryPath Current
        {
            get { return FromAbsolutePath(Environment.CurrentDirectory); }
        }

        /// <summary>
        /// Null or empty input gives null. Environment variables are expanded, so %windir% works.
        /// </summary>
        public static DirectoryPath FromAbsolutePath(string absoluteDirectoryPath)
        {
            if (string.IsNullOrEmpty(absoluteDirectoryPath))
                return null;

            return new DirectoryPath(replaceEnvironmentVariables(absoluteDirectoryPath));
        }

        /// <summary>
        /// The parse method the settings look for on a setting's value type.
        /// </summary>
        public static DirectoryPath FromString(string path)
        {
            return FromAbsolutePath(path);
        }

        public static DirectoryPath FromAbsoluteOrRelativePath(string absoluteOrRelativePath, DirectoryPath relativeTo = null)
        {
            if (string.IsNullOrEmpty(absoluteOrRelativePath))
                return null;

            absoluteOrRelativePath = replaceEnvironmentVariables(absoluteOrRelativePath);

            if (isRooted(absoluteOrRelativePath))
                return FromAbsolutePath(absoluteOrRelativePath);

            return FromRelativePath(absoluteOrRelativePath, relativeTo);
        }

        /// <summary>
        /// Resolves the path against relativeTo (the current directory when null), collapsing "."
        /// and "..": ..\b relative to C:\x\a gives C:\x\b.
        /// </summary>
        public static DirectoryPath FromRelativePath(string relativeDirectoryPath, DirectoryPath relativeTo = null)
        {
            if (relativeTo == null)
                relativeTo = Current;

            return new DirectoryPath(CombineAndNormalise(relativeTo.AbsolutePath, relativeDirectoryPath));
        }

        public static DirectoryPath FromDirectory(DirectoryPath parentDirectory, string directoryName)
        {
            return new DirectoryPath(Combine(parentDirectory.AbsolutePath, directoryName));
        }

        /// <summary>
        /// Null when the platform has no such folder.
        /// </summary>
        public static DirectoryPath FromSpecialFolder(Environment.SpecialFolder folder)
        {
            return FromAbsolutePath(Environment.GetFolderPath(folder));
        }

        public static bool IsValidAbsolutePath(string path)
        {
            return path != null && ((path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]) && (path.Length == 2 || path[2] == '\\' || path[2] == '/')) ||
                                    path.StartsWith("\\\\") || path.StartsWith("/"));
        }

        /// <summary>
        /// The directories holding the given files with any directory that sits inside another in
        /// the list removed, so watching the result covers every file once.
        /// </summary>
        public static IList<DirectoryPath> GetUniqueListOfTopLevelDirectories(IEnumerable<FilePath> filePaths)
        {
            var directories = filePaths.Select(f => f.Directory).Distinct().OrderBy(d => d.AbsolutePath.Length).ToList();
            var result = new List<DirectoryPath>();

            foreach (var directory in directories)
            {
                if (!result.Any(d => directory.IsContainedInDirectory(d)))
                    result.Add(directory);
            }

            return result;
        }

        /// <summary>
        /// Number of leading segments, root included, that the two paths share: C:\a\b and C:\a\x
        /// share two.
        /// </summary>
        public static int GetNumberOfCommonDirectories(DirectoryPath directoryA, DirectoryPath directoryB)
        {
            var segmentsA = GetSegments(directoryA.AbsolutePath);
            var segmentsB = GetSegments(directoryB.AbsolutePath);

            var common = 0;
            while (common < segmentsA.Length && common < segmentsB.Length && string.Equals(segmentsA[common], segmentsB[common], StringComparison.OrdinalIgnoreCase))
                common++;

            return common;
        }

        private static string trimTrailingSeparators(string path)
        {
            if (path == null)
                return null;

            var trimmed = path.TrimEnd('\\', '/');
            // A UNC prefix or a Unix root on its own must keep its separators.
            return trimmed.Length == 0 ? path : trimmed;
        }

        /// <summary>
        /// The parent directory, or null for a root.
        /// </summary>
        public override DirectoryPath Directory
        {
            get
            {
                var segments = GetSegments(_path);
                if (segments.Length <= 1)
                    return null;

                var separatorIndex = Math.Max(_path.LastIndexOfAny(_separators), 1);
                return new DirectoryPath(_path.Substring(0, separatorIndex), true);
            }
        }

        /// <summary>
        /// True for the root of a network share, such as \\server\share, which has no parent.
        /// </summary>
        public bool IsUncRoot
        {
            get { return (_path.StartsWith("\\\\") || _path.StartsWith("//")) && GetSegments(_path).Length == 1; }
        }

        /// <summary>
        /// This directory followed by each of its parents up to the root.
        /// </summary>
        public IList<DirectoryPath> GetAllParentDirectories()
        {
            return new[] { this }.Concat(EnumerateParentDirectories()).ToList();
        }

        /// <summary>
        /// Each parent of this directory up to the root, nearest first; the directory itself is not
        /// included.
        /// </summary>
        public IEnumerable<DirectoryPath> EnumerateParentDirectories()
        {
            for (var directory = Directory; directory != null; directory = directory.Directory)
                yield return directory;
        }

        public override bool Exists()
        {
            return new DiskPathAttributeData(this).DirectoryExists;
        }

        public void EnsureExists()
        {
            if (!Exists())
                System.IO.Directory.CreateDirectory(_path);
        }

        public bool IsHidden()
        {
            return new DirectoryInfo(_path).Attributes.HasFlag(FileAttributes.Hidden);
        }

        public bool IsEmpty()
        {
            return !System.IO.Directory.EnumerateFileSystemEntries(_path).Any();
        }

        /// <summary>
        /// A file below this directory. With normalise set, "." and ".." in the name are resolved;
        /// otherwise the name is appended as given.
        /// </summary>
        public FilePath GetFile(string relativeFilePath, bool normalise = true)
        {
            if (normalise)
                return FilePath.FromAbsolutePath(CombineAndNormalise(_path, relativeFilePath));

            return FilePath.FromDirectory(this, relativeFilePath.TrimStart('\\', '/'));
        }

        public DirectoryPath GetDirectory(string relativeDirectoryPath)
        {
            return new DirectoryPath(CombineAndNormalise(_path, relativeDirectoryPath));
        }

        public DirectoryPath Rebase(DirectoryPath originalBase, DirectoryPath newBase)
        {
            return new DirectoryPath(DoRebase(originalBase, newBase), true);
        }

        public IList<FilePath> GetFiles(string searchPattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            if (!Exists())
                return new FilePath[0];

            return System.IO.Directory.GetFiles(_path, searchPattern, searchOption).Select(FilePath.FromPrecheckedAbsolutePath).ToList();
        }

        /// <summary>
        /// Every file in this directory and all directories below it.
        /// </summary>
        public IList<FilePath> GetAllFiles()
        {
            return GetFiles("*", SearchOption.AllDirectories);
        }

        public IList<DirectoryPath> GetDirectories(string searchPattern = "*")
        {
            if (!Exists())
                return new DirectoryPath[0];

            return System.IO.Directory.GetDirectories(_path, searchPattern).Select(d => new DirectoryPath(d, true)).ToList();
        }

        /// <summary>
        /// Every directory below this one, at any depth, whose name matches the pattern.
        /// </summary>
        public IList<DirectoryPath> GetAllDirectories(string searchPattern = "*")
        {
            if (!Exists())
                return new DirectoryPath[0];

            return System.IO.Directory.GetDirectories(_path, searchPattern, SearchOption.AllDirectories).Select(d => new DirectoryPath(d, true)).ToList();
        }

        /// <summary>
        /// Whether the file is picked by a file expression relative to this directory, such as
        /// "lib\*.dll" or "..\tools\**.exe": * matches within one folder name, ** across folders
        /// and ? one character, ignoring case.
        /// </summary>
        public bool FileMatchesWithExpression(FilePath filePath, string expression)
        {
            return createExpressionRegex(expression).IsMatch(filePath.AbsolutePath.Replace('/', '\\'));
        }

        /// <summary>
        /// The files a file expression picks (see FileMatchesWithExpression). An expression with no
        /// wildcard names a single file, or a directory whose files are all taken.
        /// </summary>
        public IList<FilePath> ResolveFilesUsingExpression(string expression)
        {
            var absoluteExpression = CombineAndNormalise(_path, replaceEnvironmentVariables(expression));
            var wildcardIndex = absoluteExpression.IndexOfAny(new[] { '*', '?' });

            if (wildcardIndex < 0)
            {
                if (File.Exists(absoluteExpression))
                    return new[] { FilePath.FromAbsolutePath(absoluteExpression) };

                return FromAbsolutePath(absoluteExpression).GetAllFiles();
            }

            var fixedPartEnd = absoluteExpression.LastIndexOfAny(_separators, wildcardIndex);
            var searchRoot = FromAbsolutePath(absoluteExpression.Substring(0, fixedPartEnd));
            var searchesSubdirectories = absoluteExpression.IndexOfAny(_separators, wildcardIndex) >= 0 || absoluteExpression.Contains("**");
            var regex = createExpressionRegex(expression);

            return searchRoot.GetFiles("*", searchesSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(f => regex.IsMatch(f.AbsolutePath.Replace('/', '\\')))
                .ToList();
        }

        private System.Text.RegularExpressions.Regex createExpressionRegex(string expression)
        {
            var absoluteExpression = CombineAndNormalise(_path, replaceEnvironmentVariables(expression));
            var pattern = System.Text.RegularExpressions.Regex.Escape(absoluteExpression.Replace('/', '\\'))
                .Replace("\\*\\*", "\u0001")
                .Replace("\\*", "[^\\\\]*")
                .Replace("\\?", "[^\\\\]")
                .Replace("\u0001", ".*");

            return new System.Text.RegularExpressions.Regex("^" + pattern + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        public void CopyAll(DirectoryPath destination)
        {
            CopyTo(destination);
        }

        public void CopyTo(DirectoryPath destination, bool waitForLock = false)
        {
            destination.EnsureExists();

            foreach (var file in GetFiles())
                file.CopyTo(destination, waitForLock);

            foreach (var directory in GetDirectories())
                directory.CopyTo(destination.GetDirectory(directory.GetName()), waitForLock);
        }

        /// <summary>
        /// Clears read-only flags on every file below this directory, since a read-only file stops a
        /// recursive delete.
        /// </summary>
        public void UnflagReadOnlyFiles()
        {
            foreach (var file in GetAllFiles())
                file.EnsureIsNotReadOnly();
        }

        /// <summary>
        /// Deletes the directory with everything in it; a directory that does not exist is ignored.
        /// </summary>
        public void Delete(bool waitForLock = false)
        {
            Action action = () =>
            {
                if (!Exists())
                    return;

                UnflagReadOnlyFiles();
                System.IO.Directory.Delete(_path, true);
            };

            if (waitForLock)
                performActionWithLockWait(action, "delete directory " + _path, 100);
            else
                action();
        }

        /// <summary>
        /// Disposing a DirectoryPath deletes the directory, as disposing a FilePath deletes the file.
        /// </summary>
        public override void Dispose()
        {
            Delete();
        }
    }
}
