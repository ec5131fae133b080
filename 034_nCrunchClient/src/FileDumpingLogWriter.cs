/*
 * Appends log lines to a text file whose path is chosen on the first write. The file sits in a
 * fixed folder and takes a new GUID in its name; later writes reuse that path.
 */
using System;
using System.IO;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common;

namespace nCrunch.Client
{
    public class FileDumpingLogWriter: ILogWriter
    {
        private static string _destination;

        public void WriteLine(string line, LogVerbosity verbosity)
        {
            lock (this)
            {
                // The path is built only while empty, so all later lines go to the same file, and
                // since the field is static, all instances share it.
                if (string.IsNullOrEmpty(_destination))
                {
                    var logFolder = DirectoryPath.FromAbsolutePath(@"c:\temp\ntemp\LogFiles");
                    logFolder.EnsureExists();
                    _destination = logFolder.GetFile(String.Format("log_{0}.txt", Guid.NewGuid()),true).ToString();
                }

                // Each line gets its own trailing newline.
                File.AppendAllText(_destination, line + Environment.NewLine);
            }
        }
    }
}
