/*
 * Maps an xunit v3 assembly name plus a platform label to a DLL file. The constructor walks the
 * parent directories of the xunit.v3.common DLL until it meets a folder named xunit.v3.common. It
 * takes that folder's parent as the package root and the previously visited folder's name as the
 * version, then indexes every xunit.v3.* package of that version. ResolveAssemblyFile tries a
 * project reference by name, then an exact index key, then the "netstandard" key, and otherwise
 * throws. With no package root found, only references are searched.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;

namespace nCrunch.Module.XUnit3.ReflectionWrapper
{
    public class Xunit3FrameworkAssemblyResolver
    {
        private readonly IList<FilePath> _referencedAssemblyFilePaths;
        /// <summary>
        /// Stays null when no package root was found, which ResolveAssemblyFile checks before using
        /// the index.
        /// </summary>
        private Dictionary<AssemblyKey, FilePath> _assemblyFilesByKey;

        public Xunit3FrameworkAssemblyResolver(FilePath xunitCommonAssemblyPath, IList<FilePath> referencedAssemblyFilePaths)
        {
            _referencedAssemblyFilePaths = referencedAssemblyFilePaths;

            // Attempt to locate the package cache, relative to the xunit.v3.common package
            DirectoryPath previousDirectory = null;
            DirectoryPath packageRoot = null;
            string version = null;
            foreach (var directory in Enumerable.Reverse(xunitCommonAssemblyPath.GetAllParentDirectories()))
            {
                if (StringExtensions.CompareCaseInsensitive(directory.GetName(), "xunit.v3.common"))
                {
                    packageRoot = directory.Directory;
                    // The folder visited just before the match supplies the version name used to
                    // pick matching folders in every package.
                    version = previousDirectory.GetName();
                    break;
                }

                previousDirectory = directory;
            }

            if (packageRoot != null)
                indexXunitAssemblies(packageRoot, version);
        }

        private void indexXunitAssemblies(DirectoryPath packageRoot, string version)
        {
            // 30 is only an initial capacity hint; the dictionary grows as needed.
            _assemblyFilesByKey = new Dictionary<AssemblyKey, FilePath>(30);

            var allPackages = packageRoot.GetDirectories("xunit.v3.*");
            foreach (var package in allPackages)
            {
                // Only the folder with the same version as xunit.v3.common is used; packages
                // lacking it are skipped.
                var versionDir = package.GetDirectory(version);

                if (!versionDir.Exists())
                    continue;

                var assemblies = versionDir.GetAllFiles("*.dll");
                foreach (var assembly in assemblies)
                {
                    var assemblyName = assembly.GetExtensionlessFileName();
                    // The platform label is the name of the folder directly containing the DLL,
                    // e.g. lib/net472/a.dll gives "net472".
                    var platform = assembly.Directory.GetName();

                    // Indexer assignment overwrites, so when two files share a key, the one
                    // indexed last wins.
                    _assemblyFilesByKey[new(assemblyName, platform)] = assembly;

                    // Each DLL is also stored under aliases. A folder starting with netstandard
                    // adds "netstandard", net472 adds "netfx", and any other folder adds
                    // "netcore". For example, lib/netstandard2.0/a.dll is keyed as (a,
                    // netstandard2.0), (a, netstandard) and (a, netcore).
                    if (platform.StartsWith("netstandard"))
                        _assemblyFilesByKey[new(assemblyName, "netstandard")] = assembly;

                    if (StringExtensions.CompareCaseInsensitive(platform, "net472"))
                        _assemblyFilesByKey[new(assemblyName, "netfx")] = assembly;
                    else
                        _assemblyFilesByKey[new(assemblyName, "netcore")] = assembly;
                }
            }
        }

        public FilePath ResolveAssemblyFile(string assemblyName, string platformName)
        {
            // References are matched by extensionless file name, case-insensitively, and win over
            // any package file.
            var matchingReference = _referencedAssemblyFilePaths.FirstOrDefault(f => StringExtensions.CompareCaseInsensitive(f.GetExtensionlessFileName(), assemblyName));
            if (matchingReference != null)
                return matchingReference;

            if (_assemblyFilesByKey != null)
            {
                // A null result from TryGet is treated as a miss.
                var exactMatch = _assemblyFilesByKey.TryGet(new AssemblyKey(assemblyName, platformName));
                if (exactMatch != null)
                    return exactMatch;

                var netStandardMatch = _assemblyFilesByKey.TryGet(new AssemblyKey(assemblyName, "netstandard"));
                if (netStandardMatch != null)
                    return netStandardMatch;
            }

            throw new UserException($@"The '{assemblyName}' assembly with platform '{platformName}' could not be found on this machine in a package that NCrunch is able to resolve, and it could not be found in the list of assembly references for this project.  To use NCrunch with this project, please ensure all relevant Xunit.v3 packages are installed in the package cache, or alternatively introduce assembly references to all required xunit DLLs");
        }

        /// <summary>
        /// Dictionary key comparing both names case-insensitively. The hash XORs the hashes of the
        /// lowercased names, so keys differing only by case hash equally. It is computed once in
        /// the constructor, where a null name throws.
        /// </summary>
        private class AssemblyKey
        {
            private readonly int _hashCode;

            public AssemblyKey(string assemblyName, string platformName)
            {
                AssemblyName = assemblyName;
                PlatformName = platformName;
                _hashCode = AssemblyName.ToLower().GetHashCode() ^ PlatformName.ToLower().GetHashCode();
            }

            public string AssemblyName { get; }
            public string PlatformName { get; }

            public override bool Equals(object obj)
            {
                var key = (AssemblyKey)obj;
                return StringExtensions.CompareCaseInsensitive(key.AssemblyName, AssemblyName) && StringExtensions.CompareCaseInsensitive(key.PlatformName, PlatformName);
            }

            public override int GetHashCode() => _hashCode;
            public override string ToString() => AssemblyName + "(" + PlatformName + ")";
        }
    }
}
