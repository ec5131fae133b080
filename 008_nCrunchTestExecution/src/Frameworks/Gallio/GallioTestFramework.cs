/*
 * Exposes Gallio to the host as a test framework by passing discovery, execution and configuration
 * to one lazily created GallioWrapper. Every delegating member goes through GetWrapper, which
 * refuses to create the wrapper when a Gallio assembly is already loaded in the current AppDomain.
 * The custom configuration is built once and reused by GetDescription. The remaining members
 * return fixed defaults.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Gallio.Model;
using Gallio.Runtime;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Reflection;
using System;
using System.IO;


namespace nCrunch.TestExecution.Frameworks.Gallio
{
    public class GallioTestFramework : IModuleExtension, ITestFramework
    {
        private CustomTestConfig _customConfig;
        private GallioWrapper _inner;

        public GallioTestFramework()
        {
            
        }

        public void InitialiseFrameworkForExecution(TestEnvironmentConfig testEnvironmentConfig, DynamicProxy[] dynamicProxies)
        {
            GetWrapper().InitialiseFrameworkForExecution(testEnvironmentConfig.SolutionDirectory, testEnvironmentConfig.TestAssemblyFilePath, testEnvironmentConfig.DefaultTimeout);
        }

        /// <summary>
        /// Creates the wrapper on first use and returns that same instance afterwards, so the
        /// loaded-assembly check runs only while no wrapper exists yet.
        /// </summary>
        private GallioWrapper GetWrapper()
        {
            if (_inner == null)
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                // Dynamic assemblies are skipped because their Location cannot be read, and so are
                // assemblies whose manifest module type lives in the named hosting-process
                // namespace. Any remaining assembly whose file name without extension is Gallio
                // triggers the throw.
                if(assemblies.Where(assembly => !assembly.IsDynamic && assembly.ManifestModule.GetType().Namespace != "Microsoft.VisualStudio.HostingProcess.Utilities.Sync").Any(x => Path.GetFileNameWithoutExtension(x.Location)== nameof(Gallio)))
                {
                    throw new Exception("nCrunch is incompatible with Gallio 3.0 in NCrunch v2.0.");
                }
                _inner = new GallioWrapper();
            }
            return _inner;
        }

        public FrameworkTestSearchResult FindFrameworkTestsInAssembly(ReflectedAssembly assembly, FilePath assemblyFilePath, IList<FilePath> referencedAssemblyFilePaths)
        {
            return GetWrapper().FindFrameworkTestsInAssembly(assembly, assemblyFilePath, referencedAssemblyFilePaths);
        }

        public void RunTests(TestOutput output, TestExecutionMapSet testMapSet, TestExecutionParameters parameters)
        {
            GetWrapper().RunTests(output, parameters.TestsToRun, testMapSet, parameters.ConsiderInconclusiveTestsAsPassing);
        }

        /// <summary>
        /// Caches the wrapper's configuration on the first call, so later calls, including those
        /// from GetDescription, reuse it without initialising the Gallio runtime again.
        /// </summary>
        public CustomTestConfig GetCustomConfig()
        {
            if (_customConfig == null)
                _customConfig = GetWrapper().GetCustomConfig();
            return _customConfig;
        }

        public DirectoryPath GetDirectoryToCleanUpOnTermination(DirectoryPath solutionDirectory)
        {
            return null;
        }

        public DirectoryPath GetCustomWorkingDirectory(DirectoryPath solutionDirectory)
        {
            return null;
        }

        public TestFrameworkDescription GetDescription()
        {
            // The configured framework file paths are given priority, and the framework assembly
            // names are those same paths with their extensions removed.
            var customConfig = GetCustomConfig();

            return new TestFrameworkDescription
                       {
                           FrameworkName = nameof(Gallio),
                           CustomConfig = customConfig,
                           PriorityFrameworkAssemblyFilePaths = customConfig.TestFrameworkAssemblyFilePaths,
                           FrameworkAssemblyNames = customConfig.TestFrameworkAssemblyFilePaths.Select(x => x.FilePath.GetExtensionlessFileName()).ToArray()
                       };
        }

        public IMemberLineReferenceLocator GetMemberLineReferenceLocator(IDictionary<string, MemberLineReference> memberLineReferences, IDictionary<string, MemberId> codeFileIdsByFilePath)
        {
            return new DefaultMemberLineReferenceLocator(memberLineReferences, codeFileIdsByFilePath);
        }

        public ApartmentState GetDefaultApartmentState()
        {
            // Tests run on a single-threaded apartment thread by default.
            return ApartmentState.STA;
        }

        public nCrunch.Reflection.DynamicProxyInfo[] GetDynamicProxiesRequired(List<FilePath> referencedAssemblies)
        {
            return new nCrunch.Reflection.DynamicProxyInfo[0];
        }
    }
}
