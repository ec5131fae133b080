using System.IO;
using System.Text;

namespace nCrunch.Common.IO
{
    /// <summary>
    /// Other forms of the path operations that callers use.
    /// </summary>
    public static class DiskPathExtensions
    {
        /// <summary>
        /// Every file matching the pattern in this directory and all directories below it.
        /// </summary>
        public static System.Collections.Generic.IList<FilePath> GetAllFiles(this DirectoryPath directory, string searchPattern)
        {
            return directory.GetFiles(searchPattern, SearchOption.AllDirectories);
        }

        /// <summary>
        /// Deletes the directory with everything in it; with waitForLock, locked files are retried
        /// for the given number of seconds (0 or less: until they are free).
        /// </summary>
        public static void Delete(this DirectoryPath directory, bool waitForLock, int secondsToTryUntilFail)
        {
            if (!waitForLock)
            {
                directory.Delete(false);
                return;
            }

            var retryUntil = secondsToTryUntilFail > 0 ? System.DateTime.Now.AddSeconds(secondsToTryUntilFail) : System.DateTime.MaxValue;
            while (true)
            {
                try
                {
                    directory.Delete(false);
                    return;
                }
                catch (System.Exception e) when ((e is IOException || e is System.UnauthorizedAccessException) && System.DateTime.Now < retryUntil)
                {
                    System.Threading.Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Deletes the directory; with recurseInside false only an empty directory is deleted.
        /// </summary>
        public static void Delete(this DirectoryPath directory, bool recurseInside)
        {
            if (recurseInside)
                directory.Delete(false);
            else if (directory.Exists())
                Directory.Delete(directory.AbsolutePath, false);
        }

        /// <summary>
        /// With verifyExists, a file that is not there throws FileNotFoundException.
        /// </summary>
        public static FilePath GetFile(this DirectoryPath directory, string relativeFilePath, bool verifyExists)
        {
            var file = directory.GetFile(relativeFilePath);
            if (verifyExists && !file.Exists())
                throw new FileNotFoundException("File not found: " + file, file.AbsolutePath);
            return file;
        }

        /// <summary>
        /// Without DirectWriteToFile the content goes to a file beside the target first and then
        /// replaces it, so a reader never sees a half written file.
        /// </summary>
        public static void WriteContent(this FilePath file, string content, Encoding encoding, bool DirectWriteToFile)
        {
            if (DirectWriteToFile)
            {
                file.WriteContent(content, encoding);
                return;
            }

            var temporaryFile = file.Directory.GetFile(file.GetFileName() + "." + System.Guid.NewGuid().ToString("N") + ".tmp");
            temporaryFile.WriteContent(content, encoding);
            if (file.Exists())
                File.Replace(temporaryFile.AbsolutePath, file.AbsolutePath, null);
            else
                File.Move(temporaryFile.AbsolutePath, file.AbsolutePath);
        }
    }
}
