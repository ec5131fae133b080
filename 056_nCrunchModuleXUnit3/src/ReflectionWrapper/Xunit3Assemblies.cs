/*
 * Loads the xunit v3 assemblies into static fields once per process for the reflection wrappers.
 * PrepareEnvironment requires xunit.v3.core.dll among the project references and loads
 * xunit.v3.common from them. It then uses a Xunit3FrameworkAssemblyResolver rooted at that file to
 * find the runner assemblies, preferring references over the package cache. It also loads a
 * bundled Microsoft.Bcl.AsyncInterfaces.dll from beside this module, unless the project references
 * its own copy. Every load goes through platformLoad, which requires the file to exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Module.XUnit3.ReflectionWrapper
{
    public static class Xunit3Assemblies
    {
        public const string TargetFramework = ".NETFramework,Version=v4.7.2";

        /// <summary>
        /// Common doubles as the "already prepared" marker that PrepareEnvironment checks on entry.
        /// </summary>
        public static Assembly Common;
        public static Assembly RunnerUtility;
        public static Assembly RunnerCommon;
        public static Assembly RunnerInprocConsole;

        public static void PrepareEnvironment(IList<FilePath> referencedAssemblyFilePaths)
        {
            // Once Common is set, later calls return here, so reference lists passed by later
            // calls are ignored.
            if (Common != null)
                return;

            var xunitCommonAssemblyFilePath = referencedAssemblyFilePaths.FirstOrDefault(f => StringExtensions.CompareCaseInsensitive(f.GetFileName(), "xunit.v3.core.dll"));
            if (xunitCommonAssemblyFilePath == null)
                throw new Exception("Xunit was detected, but a reference to xunit.v3.core.dll could not be found");
            
            var xunitCommonAssemblyPath = xunitCommonAssemblyFilePath.Directory;

            // First throws InvalidOperationException when no reference has the extensionless name
            // xunit.v3.common.
            var xunitCommonReferencedPath = referencedAssemblyFilePaths.First(f => f.HasSameExtensionlessFileName("xunit.v3.common"));

            Common = platformLoad(xunitCommonReferencedPath);

            var xunitAssemblyResolver = new Xunit3FrameworkAssemblyResolver(xunitCommonReferencedPath, referencedAssemblyFilePaths);

            // Platform labels are index keys of the resolver: "netfx" selects files indexed from a
            // net472 folder, "netstandard2.0" an exact folder name; each falls back to the
            // "netstandard" key.
            RunnerUtility = platformLoad(xunitAssemblyResolver.ResolveAssemblyFile("xunit.v3.runner.utility.netfx", "netfx"));
            RunnerCommon = platformLoad(xunitAssemblyResolver.ResolveAssemblyFile("xunit.v3.runner.common", "netstandard2.0"));
            RunnerInprocConsole = platformLoad(xunitAssemblyResolver.ResolveAssemblyFile("xunit.v3.runner.inproc.console", "netfx"));

            // Load some pre-packaged assemblies that we can guarantee will be present on the machine
            loadPrepackagedAssembly("Microsoft.Bcl.AsyncInterfaces.dll", "net472", referencedAssemblyFilePaths);
        }

        /// <summary>
        /// Returns the first directory whose name equals platformDirName. The literal pattern
        /// "net*.*" instead accepts any name starting with "net" that contains a dot, e.g. "net6.0"
        /// but not "net472". The order of options decides ties, and null means no match.
        /// </summary>
        private static DirectoryPath getBestMatchingPlatformDir(this IList<DirectoryPath> options, string platformDirName)
        {
            foreach (var option in options)
            {
                var name = option.GetName();
                if (name == platformDirName)
                    return option;

                if (platformDirName == "net*.*" &&
                    name.StartsWith("net") &&
                    name.Contains("."))
                    return option;
            }

            return null;
        }

        private static Assembly loadPrepackagedAssembly(string assemblyName, string platformDir, IList<FilePath> referencedAssemblyFilePaths)
        {
            // The base directory is the folder holding this module's own assembly on disk.
            var baseDirectory = nCrunch.Common.ReflectionExtensions.GetLocationOnDisk(typeof(Xunit3Assemblies).GetTypeInfo().Assembly, true).Directory;

            var platformDirectory = getBestMatchingPlatformDir(baseDirectory.GetDirectories(), platformDir);

            var installedPath = platformDirectory.GetFile(assemblyName);
            return loadAssemblyWithReferencePriority(installedPath, referencedAssemblyFilePaths);
        }

        /// <summary>
        /// A reference whose file name, including extension, matches case-insensitively replaces
        /// the installed path, letting a project override the bundled copy.
        /// </summary>
        private static Assembly loadAssemblyWithReferencePriority(nCrunch.Common.IO.FilePath installedPath, IList<FilePath> referencedAssemblyFilePaths)
        {
            var assemblyName = installedPath.GetFileName();
            var referencedPath = referencedAssemblyFilePaths.FirstOrDefault(f => StringExtensions.CompareCaseInsensitive(f.GetFileName(), assemblyName));
            if (referencedPath != null)
                installedPath = referencedPath;

            return platformLoad(installedPath);
        }

        /// <summary>
        /// Throws a UserException naming the expected path when the file is missing. Otherwise the
        /// file is loaded with Assembly.LoadFrom by absolute path.
        /// </summary>
        private static Assembly platformLoad(FilePath installedPath)
        {
            if (!installedPath.Exists())
                throw new UserException("Unable to resolve an assembly required for the execution of Xunit3 on this machine.  The assembly was expected at the following path: " + installedPath + "\r\n" +
                                                             "Please ensure the package containing this assembly is installed on your machine.  If you introduce an assembly reference directly to this binary in your test project, NCrunch will resolve it directly using your specified path.");

            return Assembly.LoadFrom(installedPath.AbsolutePath);
        }
    }
}
