/*
 * Decides whether a file is one of an SDK-style project's default item exclusions. Each glob is
 * turned into an anchored, case-insensitive regular expression and tested against the file's path,
 * with both sides normalised to forward slashes first.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using nCrunch.Common.IO;

namespace nCrunch.Compiler
{
    /// <summary>
    /// The globs an SDK-style project leaves out of its default items (DefaultItemExcludes, e.g.
    /// "bin\**;obj\**;**\*.user"), relative to the project's directory unless rooted. '**' matches
    /// any folders, '*' and '?' match within one name.
    /// </summary>
    [Serializable]
    public class ExcludedDefaultItems
    {
        public ExcludedDefaultItems(string[] patterns)
        {
            Patterns = patterns;
        }

        public string[] Patterns { get; private set; }

        public bool FileIsExcluded(FilePath projectFilePath, FilePath filePath)
        {
            var projectDirectory = projectFilePath.Directory;
            // A file outside the project directory has no relative path, so relative patterns can
            // never match it.
            var relativePath = filePath.IsContainedInDirectory(projectDirectory) ? filePath.MakeRelativeTo(projectDirectory) : null;
            return Patterns.Any(pattern =>
            {
                // A rooted pattern, or one with a drive letter such as "C:...", is matched against
                // the absolute path instead of the relative one.
                var pathToMatch = Path.IsPathRooted(pattern) || (pattern.Length >= 2 && pattern[1] == ':') ? filePath.AbsolutePath : relativePath;
                return pathToMatch != null && Regex.IsMatch(normalise(pathToMatch), globToRegex(normalise(pattern)), RegexOptions.IgnoreCase);
            });
        }

        private static string normalise(string path)
        {
            // Collapses runs of slashes and drops a leading "./" or "/", so "./bin//x" becomes
            // "bin/x".
            path = Regex.Replace(path.Replace('\\', '/'), "/+", "/");
            return (path.StartsWith("./") ? path.Substring(2) : path).TrimStart('/');
        }

        private static string globToRegex(string glob)
        {
            var pattern = Regex.Escape(glob).Replace(@"\*\*/", "(.*/)?").Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]");
            return "^" + pattern + "$";
        }
    }
}
