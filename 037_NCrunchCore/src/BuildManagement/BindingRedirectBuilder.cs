/*
 * Collects binding redirects for the MSBuild directory and for its Roslyn subdirectory into one
 * DependentAssemblies collection. Each directory is read in two passes. The first pass takes the
 * redirects declared in its config file. The second pass adds a redirect for each managed .dll
 * found there. A .dll is skipped when an entry with its path is already in the collection.
 * GetMSBuildPath is virtual, so a subclass can point the whole scan at another directory. Every
 * instance loads assemblies through one static CilContext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Compiler;

namespace nCrunch.Core.BuildManagement
{
    public class BindingRedirectBuilder
    {
        /// <summary>
        /// Static, so every instance and every call loads assemblies through this same context.
        /// </summary>
        private static readonly CilContext _cilContext = new CilContext();
        private readonly IDEVersion _ideVersion;
        private readonly string _msBuildSubDirectory;

        public BindingRedirectBuilder(IDEVersion ideVersion, string msBuildSubDirectory)
        {
            _msBuildSubDirectory = msBuildSubDirectory;
            _ideVersion = ideVersion;
        }

        /// <summary>
        /// Returns a new collection on each call, so repeated calls rescan the disk.
        /// </summary>
        public DependentAssemblies Builder()
        {
            var dependentAssemblies = new DependentAssemblies();
            var msBuildVersionDirectory = GetMSBuildPath();

            // The Roslyn folder is resolved relative to the MSBuild directory, so both scans
            // depend on GetMSBuildPath.
            var roslindPath = DirectoryPath.FromAbsoluteOrRelativePath("Roslyn", msBuildVersionDirectory);

            // Config files are read before the matching directory scan, so a declared redirect
            // whose path matches a .dll causes that .dll to be skipped rather than added twice.
            getBindingRedirectsFromConfigurationFile(dependentAssemblies, msBuildVersionDirectory, "MSBuild.exe.config");
            getBindingRedirectsFromDirectory(msBuildVersionDirectory, dependentAssemblies);
            getBindingRedirectsFromConfigurationFile(dependentAssemblies, roslindPath, "csc.exe.config");
            getBindingRedirectsFromDirectory(roslindPath, dependentAssemblies);

            return dependentAssemblies;
        }

        //Allow override for dotnet core
        protected virtual DirectoryPath GetMSBuildPath()
        {
            // The subdirectory is resolved relative to the Visual Studio install path that
            // IVsInstallationFinder reports for this IDE version.
            return DirectoryPath.FromAbsoluteOrRelativePath(_msBuildSubDirectory, ServiceLocator.Get<IVsInstallationFinder>().GetVSInstallPath(_ideVersion));
        }

        private static void getBindingRedirectsFromDirectory(DirectoryPath sourceDirectoryPath, DependentAssemblies dependentAssemblies)
        {
            var assemblies = sourceDirectoryPath.GetFiles("*.dll");
            foreach (var assembly in assemblies)
            {
                // The match is by absolute path, not by assembly name. A same-named .dll in
                // another folder is still added.
                if (IsTheAssemblyAlreadyRedirected(dependentAssemblies, assembly)) continue;

                try
                {
                    var cilAssembly = CilAssembly.Load(assembly, _cilContext);
                    dependentAssemblies.Add(new DependentAssembly
                    {
                        AssemblyName = cilAssembly.Name.Name.ToString(),
                        Culture = !string.IsNullOrEmpty(cilAssembly.Name.Culture.ToString()) ? cilAssembly.Name.Culture.ToString() : "neutral",
                        PublicKeyToken = cilAssembly.Name.PublicKeyToken.ToString(),
                        OldVersion = "0.0.0.0-99.9.9.9",
                        NewVersion = $"{cilAssembly.Name.MajorVersion}.{cilAssembly.Name.MinorVersion}.{cilAssembly.Name.BuildNumber}.{cilAssembly.Name.RevisionNumber}",
                        Path = assembly.AbsolutePath
                    });
                }
                catch (CilNoHeaderException)
                {
                    // This file isn't a valid managed assembly .dll, ignore it
                    Logger.LogLine(LogVerbosity.Base, "CIL Can't parse: " + assembly.AbsolutePath);
                }
            }
        }

        private static bool IsTheAssemblyAlreadyRedirected(DependentAssemblies dependentAssemblies, FilePath dll)
        {
            // Compares each entry's Path with the file's absolute path, the same form that both
            // adding methods store.
            return dependentAssemblies.Any(d => d.Path == dll.AbsolutePath);
        }

        private static void getBindingRedirectsFromConfigurationFile(DependentAssemblies dependentAssemblies, DirectoryPath configRootPath, string configFileName)
        {
            var configFile = configRootPath.GetFile(configFileName);
            // A missing config file adds nothing and is not an error.
            if (configFile == null || !configFile.Exists())
                return;

            var xDocument = XDocument.Parse(File.ReadAllText(configFile.AbsolutePath));
            if (xDocument.Root == null)
                return;

            // First throws InvalidOperationException when the root has no runtime element. Only
            // that first runtime element is searched for assemblyBinding children.
            var assemblyBindingElements = xDocument.Root.Elements().First(e => e.Name.LocalName == "runtime")
                                                   .Elements().Where(e => e.Name.LocalName == "assemblyBinding");

            // Only dependentAssembly elements that contain a bindingRedirect are used. Each of
            // these needs an assemblyIdentity with name, culture and publicKeyToken attributes,
            // and a bindingRedirect with oldVersion and newVersion. Otherwise First throws and
            // nothing from this file is added.
            dependentAssemblies.AddRange(
                                         from assemblyBinding in assemblyBindingElements
                                         from bindingRedirectElement in assemblyBinding.Elements()
                                         where bindingRedirectElement.Name.LocalName == "dependentAssembly" && bindingRedirectElement.Elements().Any(b => b.Name.LocalName == "bindingRedirect")
                                         select bindingRedirectElement
                                         into dependentAssemblyElement
                                         let assemblyIdentity = dependentAssemblyElement.Elements().First(e => e.Name.LocalName == "assemblyIdentity")
                                         let bindingRedirect = dependentAssemblyElement.Elements().First(e => e.Name.LocalName == "bindingRedirect")
                                         let name = assemblyIdentity.Attributes().First(a => a.Name.LocalName.Equals("name")).Value
                                         let codeBase = dependentAssemblyElement.Elements().FirstOrDefault(e => e.Name.LocalName == "codeBase")
                                         let location = Path.Combine(configRootPath.AbsolutePath, name + ".dll").ToString()
                                         let newVersion = bindingRedirect.Attributes().First(a => a.Name.LocalName.Equals("newVersion")).Value
                                         select new DependentAssembly
                                         {
                                             // Path comes from the codeBase href resolved against
                                             // the config directory. Without a codeBase it is the
                                             // config directory plus name + ".dll". For example,
                                             // name "System.Memory" under the Roslyn folder gives
                                             // Roslyn\System.Memory.dll.
                                             AssemblyName = name,
                                             Culture = assemblyIdentity.Attributes().First(a => a.Name.LocalName.Equals("culture")).Value,
                                             PublicKeyToken = assemblyIdentity.Attributes().First(a => a.Name.LocalName.Equals("publicKeyToken")).Value,
                                             OldVersion = bindingRedirect.Attributes().First(a => a.Name.LocalName.Equals("oldVersion")).Value,
                                             NewVersion = newVersion,
                                             Path = codeBase != null ? FilePath.FromAbsoluteOrRelativePath(codeBase.Attributes().First(a => a.Name.LocalName.Equals("href")).Value, configRootPath).AbsolutePath.ToString() : location
                                         }
                                        );
        }
    }
}
