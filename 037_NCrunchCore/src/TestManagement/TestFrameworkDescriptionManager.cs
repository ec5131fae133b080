/*
 * Loads test framework descriptions once and then answers lookups and chooses which frameworks
 * apply to a component. Loading starts a separate process hosting FrameworkDescriptionResolver and
 * asks it to describe every registered framework extension. EnsureDescriptionsAreLoaded must run
 * before GetDescriptionForFramework, which throws otherwise, and before
 * SelectTestFrameworksBasedOnReferencedAssemblies. Selection matches referenced assembly files by
 * file name and an optional version range. It then sorts the matched frameworks into executed,
 * dynamic-analysis and disabled groups, using utilisation types registered by module extensions.
 */
using System.Collections.Generic;
using System.Linq;

using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler;
using nCrunch.Compiler.Cil;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.Common.Containers;

namespace nCrunch.Core.TestManagement
{
    public class TestFrameworkDescriptionManager : ITestFrameworkDescriptionManager
    {
        /// <summary>
        /// Null until EnsureDescriptionsAreLoaded completes; keys are framework names.
        /// </summary>
        private IDictionary<string, TestFrameworkDescription> _descriptionsByName;

        public TestFrameworkDescription GetDescriptionForFramework(string frameworkName)
        {
            if (_descriptionsByName == null)
                throw new System.Exception("Framework description not loaded");

            // An unknown name throws instead of returning null.
            var description = _descriptionsByName.TryGet(frameworkName);
            if (description == null)
                throw new System.Exception("Framework has not been registered: " + frameworkName);

            return description;
        }

        public TestFrameworkSelection SelectTestFrameworksBasedOnReferencedAssemblies(FilePath[] referencedAssemblyFilePaths, SnapshotComponent component)
        {
            var frameworks = new List<TestFrameworkDescription>();

            // A framework is added once for each expected assembly name that some referenced file
            // matches; the inner break stops at the first matching file, and Distinct removes
            // repeats from frameworks with several matching names.
            foreach (var framework in _descriptionsByName.Values)
            {
                foreach (var expectedAssembly in framework.FrameworkAssemblyNames)
                {
                    foreach (var assemblyFilePath in referencedAssemblyFilePaths)
                    {
                        if (!assemblyIsMatch(expectedAssembly, assemblyFilePath)) continue;

                        frameworks.Add(framework);
                        break;
                    }
                }
            }
            return createSelection(frameworks.Distinct().ToArray(), component);
        }

        private bool assemblyIsMatch(TestFrameworkAssemblyName assembly, FilePath assemblyFilePath)
        {
            // The extensionless file name must match the expected name; with no version bounds
            // that alone is a match and the file is not read.
            if (!assemblyFilePath.HasSameExtensionlessFileName(assembly.Name))
                return false;

            if (assembly.StartVersionInclusive == null && assembly.EndVersionExclusive == null)
                return true;

            // With a bound set, the version has to be read from the file, so a nonexistent file
            // does not match.
            if (!assemblyFilePath.Exists())
                return false;

            var context = new CilContext();
            using (new CilSession(context, new FilePath[0]))
            {
                // The range is start-inclusive and end-exclusive: with start 3.0 and end 4.0,
                // version 3.5 matches, while 4.0 and 2.9 do not.
                var assemblyVersion = CilAssembly.Load(assemblyFilePath, context).Name.SemanticVersion;
                if (assembly.StartVersionInclusive != null && assembly.StartVersionInclusive > assemblyVersion)
                    return false;

                if (assembly.EndVersionExclusive != null && assemblyVersion >= assembly.EndVersionExclusive)
                    return false;
            }

            return true;
        }

        private TestFrameworkSelection createSelection(TestFrameworkDescription[] frameworks, SnapshotComponent component)
        {
            var frameworksUtilisationTypes = new Dictionary<System.Type, TestFrameworkUtilisationType>();

            var moduleExtensions = ModuleExtensionLocator.GetModuleExtensions<ITestFrameworkUtilisationTypeIdentifier>();

            // Each extension fills the type-to-utilisation map for this component, using the
            // current settings.
            foreach (var moduleExtension in moduleExtensions)
                moduleExtension.RegisterFrameworkUtilisationTypes(frameworksUtilisationTypes, component.UniqueName, ServiceLocator.Get<SettingsEngine>());

            var frameworksToExecute = new List<TestFrameworkDescription>();
            var frameworksUsingDynamicAnalysis = new List<TestFrameworkDescription>();

            foreach (var framework in frameworks)
            {
                // Every selected framework's type must have an entry, or the indexer throws
                // KeyNotFoundException; disabled frameworks go into neither list.
                if (frameworksUtilisationTypes[framework.FrameworkType.ResolvedType] == TestFrameworkUtilisationType.Disabled)
                    continue;

                if (frameworksUtilisationTypes[framework.FrameworkType.ResolvedType] == TestFrameworkUtilisationType.UseDynamicAnalysis)
                {
                    frameworksUsingDynamicAnalysis.Add(framework);
                    continue;
                }

                frameworksToExecute.Add(framework);
            }

            return new TestFrameworkSelection(frameworksUsingDynamicAnalysis, frameworksToExecute);
        }

        public void EnsureDescriptionsAreLoaded()
        {
            if (_descriptionsByName != null)
                return;

            Logger.LogLine(LogVerbosity.Normal, "Ensuring Gallio plug-in cache is clear");
            ensureGallioPluginCacheIsClear();

            var processManager = ServiceLocator.Get<IExternalProcessManager>();
            // The resolver runs in a separately loaded local process and is reached through its
            // IPC target; that process is terminated once the data has come back.
            var process = processManager.LoadExternalProcess(new ProcessLoadParameters(typeof(FrameworkDescriptionResolver)), Grid.GridClientId.Local);

            var resolver = (IFrameworkDescriptionResolver)process.IpcTarget;
            var testFrameworkExtensionReferences = ModuleExtensionLocator.GetModuleExtensionReferences<ITestFramework>();

            var descriptionData = resolver.GetDescriptionForEachFramework(testFrameworkExtensionReferences.ToArray());
            processManager.TerminateProcess(process);

            // Frameworks whose descriptions failed are reported here, and the remaining
            // descriptions still load.
            foreach (var error in descriptionData.Errors)
                ServiceLocator.Get<IErrorHandler>().LogError(error, ErrorCategory.Default);

            Logger.LogLine(LogVerbosity.Verbose, "Framework description manager has loaded data for {0} test frameworks", descriptionData.DescriptionsByName.Count);

            Logger.LogLine(LogVerbosity.Normal, "Loaded framework descriptions: ");
            foreach (var description in descriptionData.DescriptionsByName.Values)
                description.WriteToLogger();

            // Assigned last, after the logging; any later call returns at once because the
            // dictionary is no longer null.
            _descriptionsByName = descriptionData.DescriptionsByName;
        }

        private void ensureGallioPluginCacheIsClear()
        {
            // Deletes the Gallio_NCrunch folder under local application data, ignoring any
            // failure.
            var gallioCache = DirectoryPath.FromSpecialFolder(System.Environment.SpecialFolder.LocalApplicationData).GetDirectory("Gallio_NCrunch");
            try
            {
                gallioCache.Delete(false);
            }
            catch
            {
                //
                // Likely the directory will be locked by another gallio process,
                // so there's no need for us to interfere with that process.
                //
            }
        }
    }
}
