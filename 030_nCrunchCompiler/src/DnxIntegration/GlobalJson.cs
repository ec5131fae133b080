/*
 * Finds and parses the global.json that governs a DNX project directory. The constructor checks
 * each directory from GetAllParentDirectories, in reversed order, and keeps the first one that
 * holds a global.json. It then parses that file into a JObject that RuntimeVersion reads. A
 * missing file and a parse failure both surface as a UserException.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Compiler.DnxIntegration
{
    public class GlobalJson
    {
        private Newtonsoft.Json.Linq.JObject _globalJson;
        private FilePath _filePath;

        public GlobalJson(DirectoryPath projectJsonDirectory)
        {
            // The search runs before any parsing, so a missing global.json throws its own
            // UserException and never reaches the catch below.
            AssignFilePath(FindGlobalJson(projectJsonDirectory));
            try
            {
                _globalJson = Newtonsoft.Json.Linq.JObject.Parse(_filePath.ReadContentAsString());
            }
            catch (Exception ex)
            {
                // Concatenating the exception includes its full ToString text, stack trace
                // included, in the user-facing message.
                throw new UserException("Failed to parse global.json:\n\n" + ex);
            }
        }

        /// <summary>
        /// Throws if either the "sdk" key or its "version" key is missing from the file.
        /// </summary>
        public string RuntimeVersion => _globalJson["sdk"]["version"].Value<string>();

        public FilePath FilePath => _filePath;

        private void AssignFilePath(FilePath filePath)
        {
            _filePath = filePath;
        }

        private FilePath FindGlobalJson(DirectoryPath sourceFileDirectory)
        {
            // The first directory in this reversed order that has the file wins, and later
            // directories are not checked.
            foreach (var directory in sourceFileDirectory.GetAllParentDirectories().Reverse())
            {
                var filePath = directory.GetFile("global.json");
                if (filePath.Exists())
                    return filePath;
            }

            throw new UserException("Failed to locate a global.json file. Is " + sourceFileDirectory.Directory + " part of a DNX project?");
        }
    }
}
