using System;
using System.Text.RegularExpressions;

namespace nCrunch.Common.IO
{
    /// <summary>
    /// A file name pattern such as "xunit.*.dll", where * stands for any run of characters and ?
    /// for one, compared ignoring case. A pattern containing a path separator is matched against
    /// the whole path, otherwise against the file name alone.
    /// </summary>
    [Serializable]
    public class FileSpec
    {
        private readonly string _pattern;
        [NonSerialized]
        private Regex _regex;

        public FileSpec(string pattern)
        {
            _pattern = pattern;
        }

        /// <summary>
        /// Used by settings to read a stored value.
        /// </summary>
        public static FileSpec FromString(string pattern)
        {
            return new FileSpec(pattern);
        }

        public bool IsMatching(FilePath filePath)
        {
            if (filePath == null)
                return false;

            var matchesWholePath = _pattern.IndexOf('\\') >= 0 || _pattern.IndexOf('/') >= 0;
            var text = matchesWholePath ? filePath.AbsolutePath.Replace('/', '\\') : filePath.GetFileName();

            if (_regex == null)
                _regex = new Regex("^" + Regex.Escape(_pattern.Replace('/', '\\')).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);

            return _regex.IsMatch(text);
        }

        public override bool Equals(object obj)
        {
            var other = obj as FileSpec;
            return other != null && string.Equals(other._pattern, _pattern, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(_pattern ?? string.Empty);
        }

        public override string ToString()
        {
            return _pattern;
        }
    }
}
