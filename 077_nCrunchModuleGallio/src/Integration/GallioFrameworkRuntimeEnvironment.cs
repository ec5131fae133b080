/*
 * Adapts a lazily created GallioWrapper to the runner's discovery and execution interfaces. Both
 * entry points, FindFrameworkTestsInAssembly and InitialiseFrameworkRuntimeEnvironment, store the
 * test component name before touching the wrapper. They must, because the wrapper is built on
 * first access with a TestName.Factory for that name. Once built, the wrapper is kept for the life
 * of the object, so a component name stored later never reaches it. RunTests and GetCustomConfig
 * delegate straight to the same wrapper, so one of the two entry points must run first; otherwise
 * the factory receives the field's default value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Ipc;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;
using ApartmentState = nCrunch.TestExecution.ApartmentState;

namespace nCrunch.Module.Gallio.Integration
{
    public class GallioFrameworkRuntimeEnvironment : ITestFrameworkRuntimeEnvironment,ITestFrameworkDiscoverer
    {
        private GallioWrapper _wrapper;
        private ComponentUniqueName _testComponentUniqueName;

        public FrameworkTestSearchResult FindFrameworkTestsInAssembly(ReflectedAssembly assembly,
                                                                      FilePath assemblyFilePath,
                                                                      IList<FilePath> referencedAssemblyFilePaths,
                                                                      IList<FilePath> originalReferencedAssemblyFilePaths,
                                                                      ComponentUniqueName testComponentUniqueName,
                                                                      PlatformType platformType,
                                                                      DynamicProxy[] dynamicProxies)
        {
            // This must be set before the GallioWrapper property is read below, because that read
            // may create the wrapper with this name.
            _testComponentUniqueName = testComponentUniqueName;

            return GallioWrapper.FindFrameworkTestsInAssembly(assembly, assemblyFilePath, referencedAssemblyFilePaths);
        }

        public void RunTests(TestTaskOutput output, TestExecutionMapSet testMapSet, TestExecutionParameters parameters, IIpcMessageProcessor messageProcessor)
        {
            GallioWrapper.RunTests(output, parameters.TestsToRun, testMapSet, parameters.ConsiderInconclusiveTestsAsPassing, messageProcessor);
        }

        public ApartmentState GetDefaultApartmentState()
        {
            // Tests run in a single-threaded apartment unless the caller chooses otherwise.
            return ApartmentState.STA;
        }

        public void InitialiseFrameworkRuntimeEnvironment(TestEnvironmentConfig testEnvironmentConfig, DynamicProxy[] dynamicProxies)
        {
            _testComponentUniqueName = testEnvironmentConfig.TestComponentUniqueName;

            GallioWrapper.InitialiseFrameworkForExecution(testEnvironmentConfig.SolutionDirectory,
                                                          testEnvironmentConfig.TestAssemblyFilePath,
                                                          testEnvironmentConfig.DefaultTimeout,
                                                          testEnvironmentConfig);
        }

        public CustomTestConfig GetCustomConfig()
        {
            return GallioWrapper.GetCustomConfig();
        }

        private GallioWrapper GallioWrapper
        {
            get
            {
                if (_wrapper == null)
                {
                    // Refuses to create the wrapper in a process that has a Microsoft.VisualStudio
                    // assembly loaded. Dynamic assemblies, whose manifest module type lives in
                    // System.Reflection.Emit, are filtered out first because reading Location on
                    // them is not supported.
                    if (System.AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => a.ManifestModule.GetType().Namespace != "System.Reflection.Emit")
                        .Any(a => System.IO.Path.GetFileNameWithoutExtension(a.Location) == "Microsoft.VisualStudio"))
                        throw new System.Exception("Not allowed to initialise NCrunch's custom version of Gallio into an IDE process");

                    // The wrapper is created only once; later changes to _testComponentUniqueName
                    // do not affect this instance.
                    _wrapper = new GallioWrapper(new TestName.Factory(_testComponentUniqueName));
                }
                return _wrapper;
            }
        }
    }
}
