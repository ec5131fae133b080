/*
 * Resolves libraries by name to binary files listed in the NCrunch.DnxReferences environment
 * variable, which is read once at construction into a name-to-path map. A name found in the map
 * yields a resolved description that loads only that file and declares no dependencies; unknown
 * names give null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Framework.Runtime;

namespace NCrunch.DnxInjectionTemplate
{
    public class EnvironmentVariableDependencyProvider : IDependencyProvider
    {
        private Dictionary<string, string> _referenceBinaryFilePathsByName; 

        public EnvironmentVariableDependencyProvider()
        {
            // Names match case-insensitively, so a request for "foo" finds an entry written as
            // "Foo".
            _referenceBinaryFilePathsByName = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            var referenceFilePaths = System.Environment.GetEnvironmentVariable("NCrunch.DnxReferences");
            if (string.IsNullOrEmpty(referenceFilePaths))
                return;
            foreach (var referenceFilePath in referenceFilePaths.Split(';'))
            {
                // The count of 2 splits only at the first colon, so "Foo:C:\lib\Foo.dll" gives
                // "Foo" and "C:\lib\Foo.dll", keeping the drive colon.
                var nameAndFilePath = referenceFilePath.Split(new[] {':'}, 2);
                // A repeated name overwrites its earlier entry, so the last one wins.
                _referenceBinaryFilePathsByName[nameAndFilePath[0]] = nameAndFilePath[1];
            }
        }

        public LibraryDescription GetDescription(LibraryRange libraryRange, FrameworkName targetFramework)
        {
            string filePath;
            if (!_referenceBinaryFilePathsByName.TryGetValue(libraryRange.Name, out filePath))
                return null;

            var libraryDescription = new LibraryDescription();
            libraryDescription.LibraryRange = libraryRange;
            // The version is the range's minimum, or null when the request has no version range.
            libraryDescription.Identity = new Library { Name = libraryRange.Name, IsGacOrFrameworkReference = libraryRange.IsGacOrFrameworkReference, Version = libraryRange.VersionRange == null ? null : libraryRange.VersionRange.MinVersion };
            libraryDescription.Path = filePath;
            libraryDescription.LoadableAssemblies = new[] {filePath};
            // Empty dependencies mean nothing further is resolved through this library.
            libraryDescription.Dependencies = Enumerable.Empty<LibraryDependency>();
            libraryDescription.Resolved = true;
            return libraryDescription;
        }

        /// <summary>
        /// No setup is needed because the map is built in the constructor.
        /// </summary>
        public void Initialize(IEnumerable<LibraryDescription> dependencies, FrameworkName targetFramework, string runtimeIdentifier)
        {
        }

        public IEnumerable<string> GetAttemptedPaths(FrameworkName targetFramework)
        {
            return Enumerable.Empty<string>();
        }
    }
}
