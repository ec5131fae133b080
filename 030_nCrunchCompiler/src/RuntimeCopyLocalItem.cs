/*
 * Holds four strings about a packaged file, set once by the constructor and exposed through
 * read-only properties, so an instance never changes after it is built.
 */
using System;

namespace nCrunch.Compiler
{
    /// <summary>
    /// Every field is a string, so the whole object can go through .NET runtime serialization.
    /// </summary>
    [Serializable]
    public class RuntimeCopyLocalItem
    {
        private readonly string _pathInPackage;
        private readonly string _packageName;
        private readonly string _fullPath;
        private readonly string _packageVersion;

        /// <summary>
        /// Arguments are stored as given, with no null or empty checks.
        /// </summary>
        public RuntimeCopyLocalItem(string fullPath, string packageVersion, string packageName, string pathInPackage)
        {
            _pathInPackage = pathInPackage;
            _packageName = packageName;
            _fullPath = fullPath;
            _packageVersion = packageVersion;
        }

        public string PathInPackage
        {
            get { return _pathInPackage; }
        }

        public string PackageName
        {
            get { return _packageName; }
        }

        public string PackageVersion
        {
            get { return _packageVersion; }
        }

        public string FullPath
        {
            get { return _fullPath; }
        }

        public override string ToString()
        {
            // String concatenation treats null as empty, so name "A" with a null version gives
            // "A@".
            return PackageName + "@" + PackageVersion;
        }
    }
}
