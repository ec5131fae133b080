/*
 * Discovers NCrunch modules and registers the extensions they provide. LoadModules first scans
 * this assembly's exported concrete classes for ICrunchModule. It then reads every *.crunchmodule6
 * descriptor in the caller's search paths plus this assembly's directory, filters each by required
 * framework and supported IDE, loads its assembly and picks module types. Every chosen type goes
 * through loadModuleExtensions, which constructs it, asks for its extensions and hands them to
 * ModuleExtensionLocator. Failures in external modules are logged per descriptor and do not stop
 * the others, whereas a type-load failure while scanning this assembly propagates to the caller.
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

namespace nCrunch.Core.ModuleManagement
{
    public class ModuleLoader
    {                
        /// <summary>
        /// Null disables the IDE filter in loadExternalModules, so every descriptor is accepted
        /// regardless of its SupportedVisualStudioVersions.
        /// </summary>
        private IDEVersion? _visualStudioVersion;
        private Assembly[] _assembliesContainingInlineModules;

        public ModuleLoader( IDEVersion? visualStudioVersion = null )
        {
            _visualStudioVersion = visualStudioVersion;
        }

        /// <summary>
        /// Returns a lazy sequence: each enumeration creates fresh instances, via parameterless
        /// constructors, of every non-abstract exported type in this assembly assignable to
        /// IInlineModule. Interfaces count as abstract, so they are excluded.
        /// </summary>
        public static IEnumerable<IInlineModule> GetInlineModules()
        {
            return typeof(ModuleLoader).Assembly.GetExportedTypes().Where( type =>
            {
                if ( type.IsAbstract )
                    return false;

                return typeof(IInlineModule).IsAssignableFrom( type );
            } ).Select( type => (IInlineModule)Activator.CreateInstance( type ) );
        }

        /// <summary>
        /// Internal modules are registered before external ones, so their extensions reach
        /// ModuleExtensionLocator first. Null search paths mean only this assembly's directory is
        /// searched.
        /// </summary>
        public void LoadModules( IList<DirectoryPath> additionalSearchPaths = null )
        {
            loadInternalModules();
            loadExternalModules( additionalSearchPaths );
        }

        private void loadInternalModules()
        {
            Logger.LogLine( LogVerbosity.Trace, "Loading internal NCrunch modules" ); 

            try
            {
                foreach ( var type in GetType().Assembly.GetExportedTypes() )
                {
                    if ( !type.IsClass || type.IsAbstract )
                        continue;

                    // GetInterfaces includes inherited interfaces, so a class that gets
                    // ICrunchModule through a base class also matches; the break only ends the
                    // interface scan once a match is found.
                    foreach ( var interfaceType in type.GetInterfaces() )
                    {
                        if ( interfaceType == typeof (ICrunchModule) )
                        {
                            Logger.LogLine( LogVerbosity.Trace, "Loading module: " + type.Name );
                            loadModuleExtensions( type );
                            break;
                        }
                    }
                }
            }
            catch ( ReflectionTypeLoadException e )
            {
                // The first loader exception is rethrown when one exists, so the caller sees the
                // underlying type-load cause; this aborts all internal loading, because nothing
                // here is caught per type.
                if ( e.LoaderExceptions.Length > 0 )
                    throw e.LoaderExceptions.First();
                throw;
            }
        }

        private void loadExternalModules( IList<DirectoryPath> additionalSearchPaths )
        {
            // The caller's list is copied, so appending this assembly's directory never changes
            // it; that directory is always searched last.
            var moduleSearchPaths = new List<DirectoryPath>(additionalSearchPaths ?? new DirectoryPath[0]);

            moduleSearchPaths.Add( GetType().Assembly.GetLocationOnDisk( true ).Directory );

            Logger.LogLine( LogVerbosity.Trace, "Loading external NCrunch modules" );
            Logger.LogLine( LogVerbosity.Common, "Module Search paths: \r\n" + moduleSearchPaths.JoinAsStrings( "\r\n" ) );

            // Distinct drops descriptors reached through more than one search path; the query is
            // lazy and runs when the loop starts.
            var modules = moduleSearchPaths.SelectMany( p => p.GetAllFiles( "*.crunchmodule6" ) ).Distinct();
            var frameworkVersionResolver = new FrameworkVersionResolver();

            foreach ( var modulePath in modules )
            {
                // Descriptors whose file name begins with "System." are skipped without being
                // parsed.
                if ( modulePath.GetFileName().StartsWith( "System." ) )
                    continue;

                Logger.LogLine( LogVerbosity.Trace, "Loading module: " + modulePath );
                try
                {
                    var module = ModuleFile.Parse( modulePath );
                    // DotNetCore, which is also the default when a descriptor names no framework,
                    // bypasses the installed-framework check.
                    if (module.RequiredFrameworkVersion != DotNetClassicFrameworkVersion.DotNetCore &&
                        !frameworkVersionResolver.CheckFrameworkIsInstalled(module.RequiredFrameworkVersion))
                    {
                        Logger.LogLine("Did not load module {0} because required framework version {1} is not installed", modulePath, module.RequiredFrameworkVersion);
                        continue;
                    }
                    // The IDE check applies only when the descriptor lists versions and this
                    // loader was also given one.
                    if (module.SupportedVisualStudioVersions != null && _visualStudioVersion != null &&
                      !module.SupportedVisualStudioVersions.Contains( _visualStudioVersion.Value ))
                    {
                        Logger.LogLine("Did not load module {0} because it does not support this version of the IDE ({1})", modulePath, _visualStudioVersion.Value);
                        continue;
                    }
                    var assembly = NCrunchAssembly.LoadFrom( module.AssemblyFile.AbsolutePath );
                    List<System.Type> moduleTypes;
                    // Without listed ModuleTypes, every type in the assembly, public or not, that
                    // implements ICrunchModule is taken. GetTypes can raise
                    // ReflectionTypeLoadException, which is handled below.
                    if (module.ModuleTypes.Count == 0)
                        moduleTypes = assembly.GetTypes().Where(t => t.GetInterfaces().Any(x => x == typeof(ICrunchModule))).ToList();
                    else
                    {
                        // All listed names are resolved before any is constructed, so an unknown
                        // or non-module name abandons the whole descriptor with nothing from it
                        // registered.
                        moduleTypes = new List<System.Type>();
                        foreach (var name in module.ModuleTypes)
                        {
                            var type = assembly.GetType(name);
                            if (type == null)
                                throw new System.Exception($"Module type {name} was not found in assembly {assembly}");
                            if (type.GetInterface(typeof (ICrunchModule).FullName) == null)
                                throw new System.Exception($"Module type {name} does not implement ICrunchModule interface");
                            moduleTypes.Add(type);
                        }
                    }
                    foreach (var moduleType in moduleTypes)
                        loadModuleExtensions( moduleType );
                }
                catch ( ReflectionTypeLoadException moduleFileLoaderException )
                {
                    // Each loader exception is logged separately; logging is skipped when no
                    // IErrorHandler is registered.
                    foreach ( var loaderException in moduleFileLoaderException.LoaderExceptions )
                        ServiceLocator.TryGet<IErrorHandler>()?.LogError( "An exception thrown while processing the module '" + modulePath + "': " + loaderException, ErrorCategory.General );
                }
                catch ( Exception moduleLoaderException )
                {
                    // Any other failure, including a ModuleLoadException from parsing, is logged,
                    // and the loop moves on to the next descriptor.
                    ServiceLocator.TryGet<IErrorHandler>()?.LogError( "An exception thrown while processing the module '" + modulePath + "': " + moduleLoaderException, ErrorCategory.General );
                }
            }
        }
        
        /// <summary>
        /// Needs a parameterless constructor. A failure to construct the type or to call
        /// GetModuleExtensions is logged and the type contributes nothing; otherwise the whole
        /// returned list is registered in one call.
        /// </summary>
        private void loadModuleExtensions( Type moduleType )
        {            
            ICrunchModule moduleInstance;
            IList<ModuleExtensionReference> moduleExtensions;

            try
            {
                moduleInstance = (ICrunchModule)Activator.CreateInstance( moduleType );
            }
            catch ( Exception e )
            {
                ServiceLocator.TryGet<IErrorHandler>()?.LogError( "An exception thrown while trying to construct the module '" + moduleType.FullName + "': " + e, ErrorCategory.General );
                return;
            }

            try
            {
                moduleExtensions = moduleInstance.GetModuleExtensions();
            }
            catch ( Exception e )
            {
                ServiceLocator.TryGet<IErrorHandler>()?.LogError( "An exception in '" + moduleType.FullName + "'.GetModuleExtensions: " + e, ErrorCategory.General );
                return;
            }

            Logger.LogLine( LogVerbosity.Common, "Registering {0} extension(s)", moduleExtensions.Count );

            ModuleExtensionLocator.RegisterExtensions( moduleExtensions );
        }
    }

    /// <summary>
    /// Thrown by ModuleFile when a descriptor lacks a required element; loadExternalModules catches
    /// it with its general exception handler.
    /// </summary>
    public class ModuleLoadException : Exception
    {
        public ModuleLoadException( string message ) : base( message )
        {
        }
    }
}
