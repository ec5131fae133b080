/*
 * Finds module package files (*.ncm) in the given directories plus the directory of the assembly
 * containing this class. For each file it parses the descriptor, loads the named assembly and
 * instantiates every type implementing ICrunchModule, registering the extensions each reports with
 * ModuleExtensionLocator. Failures are logged through IErrorHandler and skip only the affected
 * package or type, so one bad module doesn't stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;

namespace nCrunch.VSAddIn.ModuleManagement
{
    public class ModuleLoader
    {
        private readonly ILogger logger;

        public ModuleLoader()
        {
            logger = ServiceLocator.Get<ILogger>();
        }

        public void LoadModules(IList<DirectoryPath> additionalSearchPaths = null)
        {
            var searchPaths = new List<DirectoryPath>(additionalSearchPaths ?? new DirectoryPath[0]);
            searchPaths.Add(AppDomainHelper.GetLocationOnDisk(GetType().Assembly, true).Directory);

            logger.LogLine("Scanning " + searchPaths.JoinAsStrings(", ") + " for NCrunch module package files");

            // Distinct removes repeated paths, which can occur when a search path is listed twice
            // or is the add-in's own directory.
            foreach (var file in searchPaths.SelectMany(a => a.GetAllFiles("*.ncm")).Distinct())
            {
                logger.LogLine("Loading installed module from " + file);

                try
                {
                    var moduleFile = ModuleFile.Parse(file);
                    var moduleAssembly = Assembly.LoadFrom(moduleFile.AssemblyFile.AbsolutePath);

                    // Exceptions from GetTypes, or from registration inside LoadModule, aren't
                    // caught per type, so they land in the catch below and skip the remaining
                    // types of this package.
                    foreach (var type in moduleAssembly.GetTypes().Where(t => t.GetInterfaces().Any(i => i == typeof(ICrunchModule))))
                    {
                        LoadModule(type);
                    }
                }
                catch (Exception ex)
                {
                    ServiceLocator.Get<IErrorHandler>().LogError("Failed to load module package file " + file + "\r\n" + ex);
                }
            }
        }

        /// <summary>
        /// Activator needs a public parameterless constructor. Abstract types, or types whose
        /// construction fails, are logged and skipped, as are modules whose GetModuleExtensions
        /// throws.
        /// </summary>
        private void LoadModule(Type type)
        {
            ICrunchModule module;

            try
            {
                module = (ICrunchModule)Activator.CreateInstance(type);
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogError("Failed to load module type " + type.FullName + "\r\n" + ex);
                return;
            }

            IList<ModuleExtensionReference> moduleExtensions;

            try
            {
                moduleExtensions = module.GetModuleExtensions();
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogError("Failed to reflect module extensions for " + type.FullName + "\r\n" + ex);
                return;
            }

            logger.LogLine("Loaded {0} module extensions", moduleExtensions.Count);
            ModuleExtensionLocator.RegisterExtensions(moduleExtensions);
        }
    }
}
