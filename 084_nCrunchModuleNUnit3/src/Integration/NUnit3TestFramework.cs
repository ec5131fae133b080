/*
 * Adapts NUnit 3 to the test-execution host. Discovery and execution both go through one static
 * NUnit3FrameworkInteractor. Whichever of InitialiseFrameworkForExecution or
 * FindFrameworkTestsInAssembly runs first creates it. Because the field is static, every instance
 * shares the interactor, and later calls reuse it without applying their own arguments. RunTests
 * needs one of those two methods to have run first. The remaining members return fixed values that
 * describe the framework to the host.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Core;
using nCrunch.Module.NUnit3.Integration;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.Reflection;
using System.Reflection;
using nCrunch.Reflection.Clr;

namespace nCrunch.Module.NUnit3.Integration
{
    public class NUnit3TestFramework : ITestFramework, IModuleExtension
    {
        /// <summary>
        /// Recorded at initialisation and passed to the interactor on each RunTests call. It stays
        /// 0 if only discovery has run.
        /// </summary>
        private int _defaultTimeout;

        private static NUnit3FrameworkInteractor _interactor;

        public void InitialiseFrameworkForExecution(TestEnvironmentConfig testEnvironmentConfig, DynamicProxy[] dynamicProxies)
        {
            _defaultTimeout = testEnvironmentConfig.DefaultTimeout;

            // Only the first call builds the interactor from this config. Later configs update the
            // timeout but not the interactor.
            if (_interactor == null)
            {
                _interactor = new NUnit3FrameworkInteractor(testEnvironmentConfig);
            }
        }

        public FrameworkTestSearchResult FindFrameworkTestsInAssembly(ReflectedAssembly assembly, FilePath assemblyFilePath, IList<FilePath> referencedAssemblyFilePaths, ComponentUniqueName testComponentUniqueName)
        {
            // Any reflected assembly that is not a ClrAssembly is rejected with a UserException.
            if (!(assembly is ClrAssembly))
                throw new UserException("For NCrunch to work with NUnit v3 and above, you must set your 'Framework Utilisation Type for NUnit' solution-level NCrunch configuration setting to DynamicAnalysis.  NUnit v3 does not support StaticAnalysis.");

            // If execution initialisation already created the interactor, this assembly and its
            // references are not used to build another one.
            if (_interactor == null)
            {
                _interactor = new NUnit3FrameworkInteractor(assembly, referencedAssemblyFilePaths, testComponentUniqueName);
            }

            return _interactor.ExploreTests();           
        }

        public void RunTests(TestTaskOutput output, TestExecutionMapSet testMapSet, TestExecutionParameters parameters)
        {
            // Relies on an earlier call having set _interactor, since this method never creates
            // it.
            _interactor.RunTests(output, testMapSet, parameters, _defaultTimeout);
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
            var description = new TestFrameworkDescription();

            // The host identifies NUnit 3 test projects by a reference to NUnit.Framework at
            // version 3.0.
            description.FrameworkAssemblyNames = new[] { new TestFrameworkAssemblyName("NUnit.Framework", new Version(3,0)) };

            description.FrameworkName = "NUnit3";

            return description;
        }

        public ApartmentState GetDefaultApartmentState()
        {
            return ApartmentState.MTA;
        }

        public DynamicProxyInfo[] GetDynamicProxiesRequired(List<FilePath> referencedAssemblies)
        {
            return new DynamicProxyInfo[0];
        }

        public IClassMethodDescriptionLocator GetClassMethodDescriptionLocator(ClassMethodData classMethodData, IDictionary<string, MemberId> codeFileIdsByFilePath)
        {
            // The locator receives both the older TestFixtureSetUp/TearDown attribute names and
            // the OneTime equivalents, along with the per-test SetUp/TearDown names.
            return new DefaultClassMethodDescriptionLocator(
                classMethodData,
                codeFileIdsByFilePath,
                "NUnit.Framework.TestFixtureSetUpAttribute",
                "NUnit.Framework.TestFixtureTearDownAttribute",
                "NUnit.Framework.SetUpAttribute",
                "NUnit.Framework.TearDownAttribute",
                "NUnit.Framework.OneTimeSetUpAttribute",
                "NUnit.Framework.OneTimeTearDownAttribute");            
        }
    }
}
