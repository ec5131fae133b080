/*
 * Finds the xUnit v3 runner assemblies and loads them into the default load context so the
 * reflection wrappers can reach their types. PrepareEnvironment takes the test project's reference
 * paths and loads xunit.v3.common directly from them. It passes that path to
 * Xunit3FrameworkAssemblyResolver, which indexes the sibling xunit.v3.* packages in the same cache
 * folder by assembly name and platform folder. Each runner assembly is then resolved, with a
 * project reference taking precedence over the cache. One helper assembly is loaded from the
 * folders beside this module's own assembly, and the results are kept in static fields that the
 * other wrapper classes read.
 */
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Path = System.IO.Path;

namespace nCrunch.Module.XUnit3.ReflectionWrapper
{
    [SuppressMessage("ReSharper", "SuggestVarOrType_BuiltInTypes")]
    [SuppressMessage("ReSharper", "SuggestVarOrType_DeconstructionDeclarations")]
    [SuppressMessage("ReSharper", "SuggestVarOrType_SimpleTypes")]
    public static class Xunit3Assemblies
    {
        public const string TargetFramework = ".NETCoreApp,Version=v6.0";

        /// <summary>
        /// These are set only by PrepareEnvironment and read by the wrapper classes through using
        /// static. They stay null until it has run, so it must be called before any wrapper is
        /// constructed.
        /// </summary>
        public static Assembly Common;
        public static Assembly RunnerUtility;
        public static Assembly RunnerCommon;
        public static Assembly RunnerInprocConsole;

        public static void PrepareEnvironment(IList<FilePath> referencedAssemblyFilePaths)
        {
            // Common marks that loading has already happened. Assemblies in the default load
            // context cannot be unloaded, so later calls reuse the fields instead of loading
            // again.
            if (Common != null)
                return;
            
            const string xunitCommonAssemblyName = "xunit.v3.core.dll";

            // The core assembly must be among the project references for the project to count as
            // xUnit v3. It is matched by full file name, ignoring case.
            var commonReference = referencedAssemblyFilePaths.FirstOrDefault(f => f.GetFileName().CompareCaseInsensitive(xunitCommonAssemblyName));

            if (commonReference == null)
                throw new Exception($"Xunit was detected, but a reference to {xunitCommonAssemblyName} could not be found");

            var commonDirectory = commonReference.Directory;
            // xunit.v3.common is found by its extensionless name. Its path is both loaded and used
            // to anchor the package-cache search in the resolver.
            var firstReference = referencedAssemblyFilePaths.First(f => f.HasSameExtensionlessFileName("xunit.v3.common"));

            Common = platformLoad(firstReference);
            var resolver = new Xunit3FrameworkAssemblyResolver(firstReference, referencedAssemblyFilePaths);
            // The platform hint picks the index entry: 'netcore' covers any build folder except
            // net472, while 'netstandard2.0' needs that exact folder name. Both fall back to the
            // 'netstandard' alias.
            RunnerUtility = platformLoad(resolver.ResolveAssemblyFile("xunit.v3.runner.utility.netcore", "netcore"));
            RunnerCommon = platformLoad(resolver.ResolveAssemblyFile("xunit.v3.runner.common", "netstandard2.0"));
            RunnerInprocConsole = platformLoad(resolver.ResolveAssemblyFile("xunit.v3.runner.inproc.console", "netcore"));

            // The file comes from a platform folder beside this module, unless the project
            // references a file of the same name.
            loadPrepackagedAssembly("Microsoft.Bcl.AsyncInterfaces.dll", "net*.*", referencedAssemblyFilePaths);
        }

        /// <summary>
        /// Returns the first directory whose name equals platformDirName, compared
        /// case-sensitively. The pattern 'net*.*' instead accepts any name that starts with 'net'
        /// and contains a dot, so both 'net8.0' and 'netstandard2.0' qualify and listing order
        /// decides. Returns null when nothing matches.
        /// </summary>
        private static DirectoryPath getBestMatchingPlatformDir(this IList<DirectoryPath> options, string platformDirName)
        {
            foreach (var option in options)
            {
                var name = option.GetName();

                if (name == platformDirName)
                    return option;

                if (platformDirName == "net*.*" && name.StartsWith("net") && name.Contains("."))
                    return option;
            }
            return null;
        }

        private static Assembly loadPrepackagedAssembly(string assemblyName, string platformDir, IList<FilePath> referencedAssemblyFilePaths)
        {
            // Searches the subfolders of the directory holding this module's own assembly for a
            // matching platform folder, then takes the named file inside it.
            var ncrunchInstalledPath = typeof(Xunit3Assemblies).GetTypeInfo().Assembly.GetLocationOnDisk().Directory
                                       .GetDirectories()
                                       .getBestMatchingPlatformDir(platformDir)
                                       .GetFile(assemblyName);

            return loadAssemblyWithReferencePriority(ncrunchInstalledPath, referencedAssemblyFilePaths);
        }

        private static Assembly loadAssemblyWithReferencePriority(FilePath installedPath, IList<FilePath> referencedAssemblyFilePaths)
        {
            var assemblyName = installedPath.GetFileName();

            // A project reference with the same file name, ignoring case, replaces the installed
            // path, so the project's copy is the one loaded.
            var referenced = referencedAssemblyFilePaths.FirstOrDefault(f => f.GetFileName().CompareCaseInsensitive(assemblyName));
            if (referenced != null)
                installedPath = referenced;

            return platformLoad(installedPath);
        }

        private static Assembly platformLoad(FilePath installedPath)
        {
            // Existence is checked first so that a missing file produces a UserException with
            // guidance for the user. Otherwise the loader's own FileNotFoundException would
            // surface.
            if (!installedPath.Exists())
                throw new UserException(
                    "Unable to resolve an assembly required for the execution of Xunit3 on this machine.  The assembly was expected at the following path: " +
                    installedPath +
                    "\r\nPlease ensure the package containing this assembly is installed on your machine.  If you introduce an assembly reference directly to this binary in your test project, NCrunch will resolve it directly using your specified path.");

            // AbsolutePath is passed because LoadFromAssemblyPath accepts only absolute paths.
            return AssemblyLoadContext.Default.LoadFromAssemblyPath(installedPath.AbsolutePath);
        }
    }

    /// <summary>
    /// Maps xUnit v3 assembly names plus platform folder names to files in the package cache, using
    /// the folder layout around a known xunit.v3.common path. Lookups check project references
    /// first.
    /// </summary>
    [SuppressMessage("ReSharper", "SuggestVarOrType_BuiltInTypes")]
    [SuppressMessage("ReSharper", "SuggestVarOrType_DeconstructionDeclarations")]
    [SuppressMessage("ReSharper", "SuggestVarOrType_SimpleTypes")]
    public class Xunit3FrameworkAssemblyResolver
    {
        private IList<FilePath> _referencedAssemblyFilePaths;
        /// <summary>
        /// Stays null when no xunit.v3.common folder appears in the path; in that case only project
        /// references can resolve assemblies.
        /// </summary>
        private Dictionary<AssemblyKey, FilePath> _assemblyFilesByKey;

        /// <summary>
        /// Case-insensitive composite key whose hash is built from lower-cased parts, so keys that
        /// compare equal also hash equally. For example, ('Xunit.V3.Core', 'NET8.0') equals
        /// ('xunit.v3.core', 'net8.0').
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
                var other = (AssemblyKey) obj;
                return other.AssemblyName.CompareCaseInsensitive(AssemblyName) && other.PlatformName.CompareCaseInsensitive(PlatformName);
            }

            public override int GetHashCode()
            {
                return _hashCode;
            }

            public override string ToString()
            {
                return AssemblyName + "(" + PlatformName + ")";
            }
        }

        public Xunit3FrameworkAssemblyResolver(FilePath xunitCommonAssemblyPath, IList<FilePath> referencedAssemblyFilePaths)
        {
            _referencedAssemblyFilePaths = referencedAssemblyFilePaths;

            DirectoryPath lastDir = null;
            DirectoryPath packageRoot = null;
            string version = null;

            // Walks the reversed ancestor list until it reaches a folder named xunit.v3.common.
            // That folder's parent becomes the package root, and the name of the directory visited
            // just before it becomes the version folder name looked up in every sibling package.
            foreach (var parentDir in xunitCommonAssemblyPath.GetAllParentDirectories().Reverse())
            {
                if (parentDir.GetName().CompareCaseInsensitive("xunit.v3.common"))
                {
                    packageRoot = ((DiskPath)parentDir).Directory;
                    version = lastDir.GetName();
                    break;
                }

                lastDir = parentDir;
            }

            // Without a recognised package folder, no index is built.
            if (packageRoot != null)
                indexXunitAssemblies(packageRoot, version);
        }

        private void indexXunitAssemblies(DirectoryPath packageRoot, string version)
        {
            _assemblyFilesByKey = new Dictionary<AssemblyKey, FilePath>(30);

            // Only package folders named xunit.v3.* are scanned, and only inside the version
            // folder name taken from xunit.v3.common, so every indexed file shares that version
            // label.
            foreach (var assemblyPackage in packageRoot.GetDirectories("xunit.v3.*"))
            {
                var versionPath = assemblyPackage.GetDirectory(version);

                if (!versionPath.Exists()) 
                    continue;
                
                foreach (var assemblyFile in versionPath.GetAllFiles("*.dll"))
                {
                    var assemblyName = assemblyFile.GetExtensionlessFileName();
                    var platformName = assemblyFile.Directory.GetName();
                    // Each file is keyed by its extensionless name and the name of its own folder,
                    // then added again under aliases; a later file overwrites an earlier one with
                    // the same key. For example, lib/netstandard2.0/x.dll gives the keys (x,
                    // netstandard2.0), (x, netstandard) and (x, netcore), while lib/net472/x.dll
                    // gives (x, net472) and (x, netfx).
                    _assemblyFilesByKey[new AssemblyKey(assemblyName, platformName)] = assemblyFile;

                    if (platformName.StartsWith("netstandard"))
                        _assemblyFilesByKey[new AssemblyKey(assemblyName, "netstandard")] = assemblyFile;

                    if (platformName.CompareCaseInsensitive("net472"))
                        _assemblyFilesByKey[new AssemblyKey(assemblyName, "netfx")] = assemblyFile;
                    else
                        _assemblyFilesByKey[new AssemblyKey(assemblyName, "netcore")] = assemblyFile;
                }
            }
        }

        public FilePath ResolveAssemblyFile(string assemblyName, string platformName)
        {
            // A project reference wins regardless of platform, matched by extensionless name
            // ignoring case.
            var referencedAssemblyFile = _referencedAssemblyFilePaths.FirstOrDefault(f => f.GetExtensionlessFileName().CompareCaseInsensitive(assemblyName));
            if (referencedAssemblyFile != null)
                return referencedAssemblyFile;

            if (_assemblyFilesByKey != null)
            {
                // Next the exact platform key is tried, then the 'netstandard' alias as a
                // fallback.
                var foundFile = _assemblyFilesByKey.TryGet(new AssemblyKey(assemblyName, platformName));
                if (foundFile != null)
                    return foundFile;

                foundFile = _assemblyFilesByKey.TryGet(new AssemblyKey(assemblyName, "netstandard"));
                if (foundFile != null)
                    return foundFile;
            }

            // Reached when neither the references nor the index hold the assembly, including when
            // no index was built.
            throw new UserException($"The '{assemblyName}' assembly with platform '{platformName}' could not be found on this machine in a package that NCrunch is able to resolve, and it could not be found in the list of assembly references for this project.  To use NCrunch with this project, please ensure all relevant Xunit.v3 packages are installed in the package cache, or alternatively introduce assembly references to all required xunit DLLs");
        }
    }
}
