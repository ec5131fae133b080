/*
 * Finds module types that implement ICrunchModule, creates each one and registers the extension
 * references it reports with ModuleExtensionLocator. LoadModules runs two passes in order: first
 * the exported concrete classes of this assembly, then modules described by *.crunchmodule files
 * found in the search paths. Each module file is parsed and filtered by its required framework and
 * supported IDE versions. Its assembly is then loaded and either scanned or queried for named
 * types. Failures in one module file or one module type are passed to the IErrorHandler, when one
 * is registered, and loading carries on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler;
using nCrunch.TestExecution;

namespace nCrunch.Core.ModuleManagement
{
    public class ModuleLoader
    {
        /// <summary>
        /// Version of the hosting IDE. When it is null, external modules are not filtered by their
        /// supported IDE versions.
        /// </summary>
        private readonly IDEVersion? _visualStudioVersion;

        private Assembly[] _assembliesContainingInlineModules;

        public ModuleLoader(IDEVersion? visualStudioVersion)
        {
            _visualStudioVersion = visualStudioVersion;            
        }

        /// <summary>
        /// Lazily yields an instance of every non-abstract exported type in this assembly that
        /// implements IInlineModule. Because the query is deferred, each enumeration constructs new
        /// instances, and a type without a public parameterless constructor makes
        /// Activator.CreateInstance throw during enumeration.
        /// </summary>
        public static IEnumerable<IInlineModule> GetInlineModules()
        {
            return typeof(ModuleLoader).Assembly.GetExportedTypes()
                .Where(type => !type.IsAbstract && typeof(IInlineModule).IsAssignableFrom(type))
                .Select(type => (IInlineModule)Activator.CreateInstance(type));
        }

        public void LoadModules(IList<DirectoryPath> additionalSearchPaths = null)
        {
            // Internal modules register their extensions before any external module does.
            loadInternalModules();
            loadExternalModules(additionalSearchPaths);
        }

        private void loadInternalModules()
        {
            Logger.LogLine(LogVerbosity.TraceCoreModuleLoading, "Loading internal NCrunch modules");

            try
            {
                // Only concrete classes qualify, and GetInterfaces also returns interfaces
                // inherited through base types; the inner loop stops at the first match.
                foreach (var type in GetType().Assembly.GetExportedTypes())
                {
                    if (type.IsClass && !type.IsAbstract)
                    {
                        foreach (var @interface in type.GetInterfaces())
                        {
                            if (@interface == typeof (ICrunchModule))
                            {
                                Logger.LogLine(LogVerbosity.TraceCoreModuleLoading, @"Loading module: " + type.Name);
                                loadModuleExtensions(type);
                                break;
                            }
                        }
                    }
                }
            }
            catch (ReflectionTypeLoadException ex)
            {
                // A type load failure surfaces as its first loader exception rather than the
                // wrapper, or the wrapper is rethrown if it lists none. Unlike the external pass,
                // this ends internal loading.
                if (ex.LoaderExceptions.Length > 0)
                    throw ex.LoaderExceptions.First();
                throw;
            }
        }

        private void loadExternalModules(IList<DirectoryPath> additionalSearchPaths)
        {
            // This assembly's own directory is appended after any additional paths. For example,
            // additional paths [A, B] give the search order A, B, then this assembly's directory;
            // a null list searches only that directory.
            var searchPaths = new List<DirectoryPath>(additionalSearchPaths ?? new DirectoryPath[0]) {GetType().Assembly.GetLocationOnDisk().Directory};

            Logger.LogLine(LogVerbosity.TraceCoreModuleLoading, "Loading external NCrunch modules");
            Logger.LogLine(LogVerbosity.DebugCoreModuleLoading, "Module Search paths: \r\n" + searchPaths.JoinAsStrings("\r\n"));

            var moduleFilePaths = searchPaths.SelectMany(p => p.GetAllFiles("*.crunchmodule")).Distinct();

            var frameworkVersionResolver = new FrameworkVersionResolver();
            
            foreach (var modulePath in moduleFilePaths)
            {
                if (modulePath.GetFileName().StartsWith("System."))
                    continue;

                Logger.LogLine(LogVerbosity.TraceCoreModuleLoading, @"Loading module: " + modulePath);
                try
                {
                    var module = ModuleFile.Parse(modulePath);
                    // A module whose required version is Unknown skips the installed-framework
                    // check.
                    if (module.RequiredFrameworkVersion == DotNetClassicFrameworkVersion.Unknown || frameworkVersionResolver.CheckFrameworkIsInstalled(module.RequiredFrameworkVersion))
                    {
                        // The module loads when it lists no supported IDE versions, when the IDE
                        // version is unknown, or when its list contains the current version;
                        // otherwise the skip is logged.
                        if (module.SupportedVisualStudioVersions == null || !_visualStudioVersion.HasValue || (module.SupportedVisualStudioVersions != null && module.SupportedVisualStudioVersions.Contains(_visualStudioVersion.Value)))
                        {
                            var moduleAssembly = NCrunchAssembly.LoadFrom(module.AssemblyFile.AbsolutePath);

                            List<Type> moduleTypes;
                            // With no type names in the module file, every type in the assembly
                            // that has ICrunchModule among its interfaces is loaded. GetTypes can
                            // throw ReflectionTypeLoadException, which is handled below.
                            if (module.ModuleTypes.Count == 0)
                            {
                                moduleTypes = moduleAssembly.GetTypes().Where(t => t.GetInterfaces().Any(x => x == typeof(ICrunchModule))).ToList();
                            }
                            else
                            {
                                // Named types are all resolved and checked before any is loaded.
                                // One missing or non-module name therefore throws and skips every
                                // type of this module file.
                                moduleTypes = new List<Type>();
                                foreach (var moduleTypeName in module.ModuleTypes)
                                {
                                    var moduleType = moduleAssembly.GetType(moduleTypeName);
                                    if (moduleType == null)
                                        throw new Exception($"Module type {moduleTypeName} was not found in assembly {moduleAssembly}");
                                    if (moduleType.GetInterface(typeof(ICrunchModule).FullName) == null)
                                        throw new Exception($"Module type {moduleTypeName} does not implement ICrunchModule interface");
                                    moduleTypes.Add(moduleType);
                                }
                            }

                            foreach (var moduleType in moduleTypes)
                            {
                                loadModuleExtensions(moduleType);
                            }
                        }
                        else
                        {
                            Logger.LogLine("Did not load module {0} because it does not support this version of the IDE ({1})", modulePath, _visualStudioVersion.Value);
                        }
                    }
                    else
                    {
                        Logger.LogLine("Did not load module {0} because required framework version {1} is not installed", modulePath, module.RequiredFrameworkVersion);
                    }
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // Each loader exception is logged on its own, and the loop moves on to the
                    // next module file.
                    foreach (var loaderException in ex.LoaderExceptions)
                        ServiceLocator.TryGet<IErrorHandler>()?.LogError($@"An exception thrown while processing the module '{modulePath}': {loaderException}");
                }
                catch (Exception ex)
                {
                    ServiceLocator.TryGet<IErrorHandler>()?.LogError($@"An exception thrown while processing the module '{modulePath}': {ex}");
                }
            }
        }

        /// <summary>
        /// Creates the module with its parameterless constructor, asks it for its extension
        /// references and registers them. A failure in construction or in GetModuleExtensions is
        /// logged and skips only this module type.
        /// </summary>
        private void loadModuleExtensions(Type moduleType)
        {
            ICrunchModule module;

            try
            {
                module = (ICrunchModule) Activator.CreateInstance(moduleType);
            }
            catch (Exception ex)
            {
                ServiceLocator.TryGet<IErrorHandler>()?.LogError($"An exception thrown while trying to construct the module '{moduleType.FullName}': {ex}");
                return;
            }

            IList<ModuleExtensionReference> extensionsOfModule;
            try
            {
                extensionsOfModule = module.GetModuleExtensions();
            }
            catch (Exception ex)
            {
                ServiceLocator.TryGet<IErrorHandler>()?.LogError($"An exception in '{moduleType.FullName}'.GetModuleExtensions: {ex}");
                return;
            }
            Logger.LogLine(LogVerbosity.DebugCoreModuleLoading, "Registering {0} extension(s)", extensionsOfModule.Count);
            ModuleExtensionLocator.RegisterExtensions(extensionsOfModule);
        }
    }
}
