/*
 * Wraps an absolute file path held in _path and provides path text helpers and file operations for
 * it. The factory methods expand environment variables and resolve relative input against a
 * directory. All of them end in the private constructor, which rejects null and any path that is
 * not a drive, UNC or Unix-root path. Directory, name and extension helpers scan _path backwards
 * for the last separator or period. Disk operations use File and FileStream, and those with
 * waitForLock pass the same action to performActionWithLockWait. Serialization stores only the
 * path string, and Dispose deletes the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using nCrunch.Common.Logging;
using nCrunch.Common.Serialization;
using System.Collections.Generic;

namespace nCrunch.Common.IO
{
    /// <summary>
    /// Wraps an absolute path that the constructor has checked to be either a drive path such as
    /// C:\X, a UNC path starting with two slashes or a path from the Unix root such as /x.
    /// </summary>
    [Serializable]
    public class FilePath : DiskPath, ISelfSerializable
    {
        /// <summary>
        /// Runs no checks, so an instance made this way holds only what Deserialize later assigns
        /// to _path.
        /// </summary>
        private FilePath()
        {
        }

        /// <summary>
        /// Reads exactly the one string that Serialize writes and assigns it without the
        /// constructor's shape checks.
        /// </summary>
        public void Deserialize(DeserializationContext context)
        {
            _path = context.Reader.ReadString();
        }

        public void Serialize(SerializationContext context)
        {
            context.Writer.Write(_path);
        }

        /// <summary>
        /// Null or empty input gives null. Otherwise variables are replaced first, so the rooted
        /// test sees the expanded text. For example, bin\a.dll relative to C:\proj becomes
        /// C:\proj\bin\a.dll.
        /// </summary>
        public static FilePath FromAbsoluteOrRelativePath(string absoluteOrRelativePath, DirectoryPath relativeTo = null)
        {
            if (string.IsNullOrEmpty(absoluteOrRelativePath))
                return null;

            absoluteOrRelativePath = replaceEnvironmentVariables(absoluteOrRelativePath);

            if (isRooted(absoluteOrRelativePath))
                return FromAbsolutePath(absoluteOrRelativePath);
            else
                return FromRelativePath(absoluteOrRelativePath, relativeTo);
        }

        /// <summary>
        /// Null or empty input returns null rather than throwing, while any other unusable string
        /// gets the constructor's IOException.
        /// </summary>
        public static FilePath FromAbsolutePath(string absoluteFilePath)
        {
            if (string.IsNullOrEmpty(absoluteFilePath))
                return null;

            return new FilePath(absoluteFilePath);
        }

        /// <summary>
        /// The flag only reaches the base constructor; this class's null and shape checks still
        /// run.
        /// </summary>
        public static FilePath FromPrecheckedAbsolutePath(string absoluteFilePath)
        {
            return new FilePath(absoluteFilePath, true);
        }

        /// <summary>
        /// GetFullPath also folds ".." segments: C:\proj with ..\x.txt gives C:\x.txt. Any failure
        /// in combining, resolving or constructing is replaced by one general Exception naming both
        /// inputs.
        /// </summary>
        public static FilePath FromRelativePath(string relativeFilePath, DirectoryPath relativeTo = null)
        {
            if (relativeTo == null)
                relativeTo = DirectoryPath.Current;

            try
            {
                return new FilePath(Path.GetFullPath(Path.Combine(relativeTo.AbsolutePath, relativeFilePath)));
            }
            catch
            {
                throw new Exception("An error occurred while trying to parse the file Path '" + relativeFilePath + "' as relative to '" + relativeTo.AbsolutePath + "'.  Ensure the file path is valid and does not exceed the maximum length of 259 characters");
            }
        }

        /// <summary>
        /// Only builds a path from a random name; nothing is created on disk.
        /// </summary>
        public static FilePath FromRandomRelativePath(DirectoryPath relativeTo = null)
        {
            return FromRelativePath(Path.GetRandomFileName(), relativeTo);
        }

        public static FilePath FromDirectory(DirectoryPath directory, string fullFileName)
        {
            // The name is joined with a separator and nothing checks it, so a name that already
            // contains separators ends up in the path unchanged.
            return new FilePath(Combine(directory.AbsolutePath, fullFileName));
        }

        /// <summary>
        /// The base constructor receives the path before the null test here runs.
        /// </summary>
        private FilePath(string absoluteFilePath, bool isAbsoluteFilePathChecked = false) : base(absoluteFilePath, isAbsoluteFilePathChecked)
        {
            if (absoluteFilePath == null)
                throw new ArgumentNullException("absoluteFilePath", "Cannot create a FilePath to null");

            if (!isValidLocalDrivePath(absoluteFilePath) && !isValidUNCDrivePath(absoluteFilePath))
                throw new IOException("File path must be absolute with disk root: " + absoluteFilePath);
        }

        /// <summary>
        /// Applies the same shape test as the constructor. "C:\a", "/tmp" and "\\server\share"
        /// pass, while "C:" (too short) and "a.txt" fail.
        /// </summary>
        public static bool IsValidAbsolutePath(string path)
        {
            return isValidLocalDrivePath(path) || isValidUNCDrivePath(path);
        }

        /// <summary>
        /// Any string starting with "/" passes whatever its length. Only the colon and separator
        /// positions are checked, not the drive letter itself.
        /// </summary>
        private static bool isValidLocalDrivePath(string absoluteFilePath)
        {
            // Minimum drive path length is C:\X 
            return (absoluteFilePath.Length >= 4 && absoluteFilePath[1] == ':' && (absoluteFilePath[2] == '\\' || absoluteFilePath[2] == '/')) || absoluteFilePath.StartsWith("/");
        }

        /// <summary>
        /// "//" prefixes also start with "/", so they already pass the local test.
        /// </summary>
        private static bool isValidUNCDrivePath(string absoluteFilePath)
        {
            return absoluteFilePath.StartsWith("\\\\") || absoluteFilePath.StartsWith("//");
        }

        /// <summary>
        /// The rebased text still goes through the constructor's null and shape checks.
        /// </summary>
        public FilePath Rebase(DirectoryPath originalBase, DirectoryPath newBase)
        {
            return FromPrecheckedAbsolutePath(DoRebase(originalBase, newBase));
        }

        public override DirectoryPath Directory
        {
            get
            {
                // Either separator counts; a file at the Unix root keeps "/" as its directory.
                var separatorIndex = Math.Max(_path.LastIndexOfAny(_separators), 1);
                // Example: C:\a\b.txt has its last separator at index 4, giving C:\a.
                return DirectoryPath.FromAbsolutePath(_path.Substring(0, separatorIndex));
            }
        }

        /// <summary>
        /// The directories holding this file, from the root down to the file's own directory.
        /// </summary>
        public IList<DirectoryPath> GetAllParentDirectories()
        {
            // Reverse flips the order that EnumerateParentDirectories yields, and the file's own
            // directory is appended last.
            return Directory.EnumerateParentDirectories().Reverse().Concat(new[] { Directory }).ToList();
        }

        public override bool Exists()
        {
            // A new DiskPathAttributeData is built on every call, so no result is cached on this
            // object.
            var attributes = new DiskPathAttributeData(this);
            return attributes.FileExists;
        }

        public override void Dispose()
        {
            // Disposing deletes the file without lock waiting, so a FilePath in a using block
            // removes its file at the end.
            Delete();
        }

        /// <summary>
        /// C:\a\b.txt with "cs" gives C:\a\b.cs, and C:\a\b gives C:\a\b.cs. An empty argument
        /// leaves a trailing period, as in C:\a\b.
        /// </summary>
        public FilePath ChangeExtension(string newExtensionWithoutPeriod)
        {
            var extensionPeriodIndex = getExtensionPeriodIndex();

            if(extensionPeriodIndex < 0)
                return FromAbsolutePath(_path + "." + newExtensionWithoutPeriod);
            else
                return FromAbsolutePath(_path.Substring(0, extensionPeriodIndex) + "." + newExtensionWithoutPeriod);
        }

        /// <summary>
        /// Returns this same instance when there is no extension. Only the last extension goes:
        /// x.tar.gz becomes x.tar.
        /// </summary>
        public FilePath RemoveExtension()
        {
            var extensionPeriodIndex = getExtensionPeriodIndex();

            if (extensionPeriodIndex < 0)
                return this;
            else
                return FromAbsolutePath(_path.Substring(0, extensionPeriodIndex));
        }

        /// <summary>
        /// Each parameter is wrapped in double quotes and followed by a space. The started process
        /// is not waited for.
        /// </summary>
        public void Run(params string[] parameters)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string parameter in parameters)
            {
                sb.Append("\"" + parameter + "\" ");
            }
            
            Process.Start(AbsolutePath, sb.ToString());
        }

        /// <summary>
        /// Without a period only "" matches. A name ending in a period also has extension "". The
        /// comparison ignores case, so "TXT" matches b.txt.
        /// </summary>
        public bool HasExtension(string extensionWithoutPeriod)
        {
            var extensionPeriodIndex = getExtensionPeriodIndex();

            if(extensionPeriodIndex < 0)
                return extensionWithoutPeriod == string.Empty;

            // NOTE: Could possibly be more efficient by not calling the substring operation, but since this is relatively rare operation, we won't over optimise
            return string.Equals(_path.Substring(extensionPeriodIndex + 1, _path.Length - extensionPeriodIndex - 1), extensionWithoutPeriod, StringComparison.OrdinalIgnoreCase);
        }

        private int getExtensionPeriodIndex()
        {
            var separatorIndex = _path.LastIndexOfAny(_separators);
            // The search runs backwards and stops at the last separator, so a period in a folder
            // name is ignored: C:\a.b\c gives -1.
            return _path.LastIndexOf('.', _path.Length - 1, _path.Length - separatorIndex);
        }

        /// <summary>
        /// Takes the text after the last separator of either kind: C:\a\b.txt gives b.txt.
        /// </summary>
        public string GetFileName()
        {
            var separatorIndex = _path.LastIndexOfAny(_separators);
            return _path.Substring(separatorIndex + 1, _path.Length - separatorIndex - 1);
        }

        public string GetExtensionlessFileName()
        {
            // RemoveExtension builds a new checked FilePath first. For C:\a\b.tar.gz the result is
            // b.tar, and for C:\a\.gitignore it is "".
            var withoutExtension = RemoveExtension().AbsolutePath;
            var separatorIndex = withoutExtension.LastIndexOfAny(_separators);
            return withoutExtension.Substring(separatorIndex + 1, withoutExtension.Length - separatorIndex - 1);
        }

        /// <summary>
        /// Returned without the period and in the case stored in the path.
        /// </summary>
        public string GetExtension()
        {
            var extensionPeriodIndex = getExtensionPeriodIndex();
            if (extensionPeriodIndex < 0)
                return string.Empty;

            return _path.Substring(extensionPeriodIndex + 1, _path.Length - extensionPeriodIndex - 1);
        }

        public bool HasSameExtensionlessFileName(FilePath other)
        {
            // Directories are ignored and case does not matter: C:\x\A.cs and D:\y\a.dll compare
            // equal.
            return GetExtensionlessFileName().Equals(other.GetExtensionlessFileName(), StringComparison.OrdinalIgnoreCase);
        }

        public bool HasSameExtensionlessFileName(string other)
        {
            // The string is compared whole, so "a.cs" does not match C:\x\a.cs, whose
            // extensionless name is "a".
            return GetExtensionlessFileName().Equals(other, StringComparison.OrdinalIgnoreCase);
        }

        public IList<FilePath> GetRelatedFiles()
        {
            var extensionlessName = GetExtensionlessFileName();
            // The wildcard is only a first pass. For C:\x\app.exe, "app.*" may return
            // app.exe.config, which is dropped because its extensionless name is app.exe. The file
            // itself is kept if it is listed.
            return Directory.GetFiles(extensionlessName + ".*").Where(f => f.GetExtensionlessFileName().Equals(extensionlessName, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public FilePath ChangeDirectory(DirectoryPath newDirectory)
        {
            // Keeps the file name and builds a new path; nothing moves on disk.
            return FromAbsolutePath(Combine(newDirectory.AbsolutePath, GetFileName()));
        }

        /// <summary>
        /// The read-only flag is cleared on the destination first because File.Copy cannot
        /// overwrite a read-only file. When overwriting is off, an existing destination makes
        /// File.Copy throw. The same destinationPath instance is returned.
        /// </summary>
        public FilePath CopyTo(FilePath destinationPath, bool waitForLock = false, bool isOverwritingExistingFile = true)
        {
            if (!waitForLock)
            {
                destinationPath.EnsureIsNotReadOnly();
                File.Copy(_path, destinationPath.AbsolutePath, isOverwritingExistingFile);
                return destinationPath;
            }

            performActionWithLockWait(() =>
            {
                destinationPath.EnsureIsNotReadOnly();
                File.Copy(_path, destinationPath.AbsolutePath, isOverwritingExistingFile);
            }, "copy file " + AbsolutePath + " to " + destinationPath, -1);

            return destinationPath;
        }

        public void CopyAttributesTo(FilePath destinationPath)
        {
            // Copies every attribute flag, and both files must exist or File.GetAttributes or
            // File.SetAttributes throws.
            File.SetAttributes(destinationPath.AbsolutePath, File.GetAttributes(AbsolutePath));
        }

        public void MoveTo(FilePath destinationPath)
        {
            // File.Move throws when the destination exists. This instance still holds the old path
            // afterwards.
            File.Move(_path, destinationPath.AbsolutePath);
        }

        public FilePath CopyTo(DirectoryPath destinationPath, bool waitForLock = false)
        {
            // Keeps this file's name and uses the default overwrite of the other CopyTo.
            var destinationFilePath = FromDirectory(destinationPath, GetFileName());

            CopyTo(destinationFilePath, waitForLock);
            return destinationFilePath;
        }

        public string ReadContentAsString(Encoding encoding = null, bool waitForLock = false)
        {
            string result = null;

            Action action = () =>
            {
                // FileShare.ReadWrite lets the read proceed while another process has the file
                // open for writing.
                using (var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fs, encoding ?? Encoding.ASCII, true))
                    result = reader.ReadToEnd();
            };

            if (waitForLock)
                performActionWithLockWait(action, "read from file " + _path, 10);
            else
                action.Invoke();

            return result;
        }

        public byte[] ReadContentAsBinary(bool waitForLock = false)
        {
            byte[] bytes = null;

            Action action = () =>
            {
                using (var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The buffer is sized from the length at open time and filled by a single Read
                    // call, and the int cast limits it to int range.
                    bytes = new byte[fs.Length];
                    fs.Read(bytes, 0, (int)fs.Length);
                }
            };

            if (waitForLock)
                performActionWithLockWait(action, "read from file " + _path, 10);
            else
                action.Invoke();

            return bytes;
        }

        public void WriteContent(string content, Encoding encoding = null, bool waitForLock = false)
        {
            // FileMode.Create truncates an existing file or creates a new one.
            writeContent(content, encoding, waitForLock, FileMode.Create);
        }

        public void AppendContent(string content, Encoding encoding = null, bool waitForLock = false)
        {
            // FileMode.Append creates the file if needed and writes at its end.
            writeContent(content, encoding, waitForLock, FileMode.Append);
        }

        private void writeContent(string content, Encoding encoding, bool waitForLock, FileMode fileMode)
        {
            // The directory creation and read-only clearing run once, outside the action, so only
            // the open and write are repeated by the lock wait.
            Directory.EnsureExists();
            EnsureIsNotReadOnly();

            Action action = () =>
            {
                using (var fs = new FileStream(_path, fileMode, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(fs, encoding ?? Encoding.ASCII))
                    writer.Write(content);
            };

            if (waitForLock)
                performActionWithLockWait(action, "write to file " + _path, 10);
            else
                action.Invoke();
        }

        public void WriteContent(byte[] content, bool waitForLock = false)
        {
            Directory.EnsureExists();
            EnsureIsNotReadOnly();

            Action action = () =>
            {
                // Create truncates, so the file holds exactly the given bytes afterwards.
                using (var fs = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.None))
                    fs.Write(content, 0, content.Length);
            };

            if (waitForLock)
                performActionWithLockWait(action, "write to file " + _path, 10);
            else
                action.Invoke();
        }

        public void Delete(bool waitForLock = false)
        {
            Action action = () =>
            {
                // Unlike the write methods, the read-only clearing here sits inside the action, so
                // it runs again on each attempt. File.Delete does not fail on a missing file.
                EnsureIsNotReadOnly();
                File.Delete(_path);
            };

            if (waitForLock)
                performActionWithLockWait(action, "delete file " + _path, 100);
            else
                action.Invoke();
        }

        public void EnsureIsNotReadOnly()
        {
            if (File.Exists(_path) && File.GetAttributes(_path).HasFlag(FileAttributes.ReadOnly))
                File.SetAttributes(_path, FileAttributes.Normal);
        }

        public bool IsHidden()
        {
            // File.GetAttributes throws for a missing path instead of returning false.
            return File.GetAttributes(_path).HasFlag(FileAttributes.Hidden);
        }

        public bool IsReadOnly()
        {
            return File.GetAttributes(_path).HasFlag(FileAttributes.ReadOnly);
        }

        public bool IsLockedWithNoWriteAccess()
        {
            if (!Exists())
                return false;

            try
            {
                // Any failure to open for exclusive write counts as locked, including a read-only
                // attribute or a permissions failure.
                using (new FileStream(AbsolutePath, FileMode.Open, FileAccess.Write, FileShare.None))
                { }
            }
            catch
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks up through each ancestor until Directory gives null and stops at the first hidden
        /// one.
        /// </summary>
        public bool IsInHiddenDirectory()
        {
            var directoryPath = Directory;
            while (directoryPath != null)
            {
                if (directoryPath.IsHidden())
                    return true;

                directoryPath = directoryPath.Directory;
            }

            return false;
        }

        public long GetSize()
        {
            return new DiskPathAttributeData(this).Size;
        }

        public bool CanOpenWithReadAccess()
        {
            try
            {
                if (!Exists())
                    return false;

                // FileShare.Read makes this fail while another holder has write access. Only
                // IOException is caught, so UnauthorizedAccessException still propagates.
                using(new FileStream(AbsolutePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                { }

                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public FileStream OpenWithLockWait(FileMode mode, FileAccess access, FileShare share, int secondsToTryUntilFail = 0)
        {
            FileStream fileStream = null;
            var hasLoggedFailure = false;
            // Zero or a negative value retries with no deadline. With 5 seconds and a 200 ms
            // pause, there are about 25 attempts before the IOException.
            var retryUntilTime = secondsToTryUntilFail > 0 ? DateTime.Now.AddSeconds(secondsToTryUntilFail) : DateTime.MaxValue;

            while (fileStream == null)
                try
                {
                    fileStream = new FileStream(AbsolutePath, mode, access, share);
                }
                catch (IOException e)
                {
                    if (!hasLoggedFailure)
                    {
                        hasLoggedFailure = true;
                        Logger.LogLine("Failed to open file {0} because of exception '{1}'.  Will continue to retry until the file is available", AbsolutePath, e.Message);
                    }

                    if(DateTime.Now >= retryUntilTime)
                        throw new IOException("Unable to open the file '" + AbsolutePath + "' for file access '" + access + "'.  Is it locked by another process?");
                    
                    Thread.Sleep(200);
                }
            
            return fileStream;
        }

        public IDisposable Lock()
        {
            // Hands back a FileLock for this path as IDisposable.
            return new FileLock(this);
        }

        public TimeSpan Age()
        {
            // FileInfo does not throw for a missing file but reports a placeholder creation time,
            // so the age then comes out very large.
            return DateTime.Now - new FileInfo(AbsolutePath).CreationTime;
        }
    }
}
