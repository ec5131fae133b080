/*
 * Discovers MSTest tests in an assembly and then runs them in the test process. Discovery works
 * out the framework's type names from the referenced assemblies and keeps only non-abstract,
 * non-ignored test classes. Each parameterless test method becomes one FrameworkTest, and each
 * DataRow on a data test method becomes one more; every test stores its encoded id under a
 * metadata key, and warnings gathered along the way are returned with the results.
 * InitialiseFrameworkForExecution must run before RunTests, because it loads the test assembly and
 * builds the intercepting context. RunTests then prepares a deployment workspace and runs the
 * requested tests under a monitor that enforces timeouts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using nCrunch.Common;
using nCrunch.Reflection;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Reflection.Cecil;

namespace nCrunch.Module.MSTest.Integration
{
    /// <summary>
    /// One instance keeps state between calls. Discovery sets _names, _warnings and _logger, and
    /// execution sets the assembly, context and paths; the values set on the first initialisation
    /// stay for later calls.
    /// </summary>
    public class MSTestFramework : ITestFramework, IModuleExtension
    {
        /// <summary>
        /// createTest stores the output of MSTestResolvedTest.Encode under this key in every
        /// located test's FrameworkMetadata.
        /// </summary>
        public const string TestIdMetadataKey = "MSTestId";

        /// <summary>
        /// A shared empty argument list, passed to createTest for test methods that take no
        /// parameters.
        /// </summary>
        object[] _noParameters = new object[0];

        /// <summary>
        /// Comes from the first configuration only; RunTests hands it to the monitor as the timeout
        /// for every test id.
        /// </summary>
        int _defaultTimeout;
        /// <summary>
        /// Null until the first initialisation, so it also marks whether the assembly has been
        /// loaded yet.
        /// </summary>
        FilePath _testAssemblyPath;
        ReflectedAssembly _testAssembly;
        MSTestInterceptingContext _testContext;
        DirectoryPath _solutionDirectory;
        DirectoryPath _runtimeWorkspacePath;
        MSTestNames _names;
        /// <summary>
        /// Reset at the start of each discovery, then filled by getCategoryValue while tests are
        /// being created.
        /// </summary>
        IList<KeyValuePair<WarningId, string>> _warnings;
        ThreadApartmentState _threadApartmentState;
        /// <summary>
        /// Looked up once, from the first runtime DataRow attribute object seen, and reused for all
        /// later rows, including those found in later discovery calls.
        /// </summary>
        PropertyInfo _dataRowDataProperty;
        ILogger _logger;

        public FrameworkTestSearchResult FindFrameworkTestsInAssembly(
            ReflectedAssembly assembly,
            FilePath assemblyFilePath,
            IList<FilePath> referencedAssemblyFilePaths,
            ComponentUniqueName testComponentUniqueName)
        {
            // Reset here so that warnings from an earlier discovery are not reported a second
            // time.
            _warnings = new List<KeyValuePair<WarningId, string>>();

            var locator = new FrameworkTestSearchResult();
            _logger = ServiceLocator.Get<ILogger>();

            // Resolve names
            _names = MSTestNames.GetNamesUsingReferencedAssemblies(referencedAssemblyFilePaths);

            // Get fixtures
            var testNameFactory = new TestName.Factory(testComponentUniqueName);
            // Assigned inside the tracked lambda. Because Where is deferred, canBeTestFixture
            // actually runs while the second activity enumerates the fixtures.
            IEnumerable<ReflectedType> fixtures = null;
            PerfTracker.TryTrackActivity("Identify test fixtures", () =>
            {
                fixtures = assembly.GetFlattenedTypes()
                    .Where(canBeTestFixture);
            });

            // Find tests
            PerfTracker.TryTrackActivity("Identify tests", () =>
            {
                foreach (var fixture in fixtures)
                {
                    foreach (var method in fixture.GetMethodsWithNonRepeatingInheritance(null))
                    {
                        // A parameterless method marked TestMethod becomes one test. A method with
                        // parameters marked DataTestMethod becomes one test per DataRow declared
                        // directly on it, so a data method with no rows produces no tests.
                        if (this.isStandardTestMethod(method))
                            locator.FrameworkTests.Add(this.createTest(method, fixture, _noParameters, testNameFactory));
                        else if (this.isDataTestMethod(method))
                        {
                            foreach (var dataRowAttribute in method.AttributesWithoutInheritance.Where(a => a.IsOfTypeNameOrDescendedFromTypeName(_names.DataRow)))
                            {
                                object[] constructorParameters;

                                // A method read from metadata gives raw constructor arguments that
                                // still have to be unpacked. A runtime-reflected method gives an
                                // attribute instance whose Data property already holds the row
                                // values.
                                if (method is CecilMethod)
                                    constructorParameters = resolveConstructorParamtersFromMetadata(dataRowAttribute);
                                else
                                {
                                    if (_dataRowDataProperty == null)
                                        _dataRowDataProperty = dataRowAttribute.AttributeObject.GetType().GetProperty("Data");

                                    constructorParameters = (object[])_dataRowDataProperty.GetValue(dataRowAttribute.AttributeObject, null);
                                }

                                locator.FrameworkTests.Add(this.createTest(method, fixture, constructorParameters, testNameFactory));
                            }
                        }
                    }
                }
            });

            // These are the warnings added by category resolution while createTest ran.
            locator.WarningsWithHintText.AddRange(_warnings);

            return locator;
        }

        /// <summary>
        /// Metadata stores a params argument as one CustomAttributeArgument[]. For example,
        /// DataRow(1, 2, 3) arrives as [1, {2, 3}] and is flattened to [1, 2, 3]. A row with a
        /// single argument is returned unchanged. After the first argument, only array arguments
        /// are expanded into the result.
        /// </summary>
        static object[] resolveConstructorParamtersFromMetadata(ReflectedAttribute dataRowAttribute)
        {
            // Support only one level of params
            var constructorParameters = ((CecilAttribute)dataRowAttribute).ConstructorParameters.Select(p => p.Value).ToArray();

            if (constructorParameters.Length > 1)
            {
                var resolvedParameters = new List<object>();
                resolvedParameters.Add(constructorParameters[0]);

                for (var paramIndex = 1; paramIndex < constructorParameters.Length; paramIndex++)
                {
                    if (constructorParameters[paramIndex] is global::Mono.Cecil.CustomAttributeArgument[])
                    {
                        foreach (var p in (global::Mono.Cecil.CustomAttributeArgument[])constructorParameters[paramIndex])
                            resolvedParameters.Add(p.Value);
                    }
                }

                constructorParameters = resolvedParameters.ToArray();
            }

            return constructorParameters;
        }

        /// <summary>
        /// The display name comes from a Description attribute when the method has one, and
        /// otherwise from the resolved test. Each data row gets its own resolved test, because the
        /// parameters differ.
        /// </summary>
        FrameworkTest createTest(ReflectedMethod method, ReflectedType fixture, object[] parameters, TestName.Factory testNameFactory)
        {
            var test = new MSTestResolvedTest(method, fixture, parameters);
            var locatedTest = new FrameworkTest
            {
                TestName = test.CreateTestName(testNameFactory),
                Categories = resolveCategories(method),
                ShortDisplayName = this.resolveDescription(method) ?? test.CreateDisplayName(),
                ClassMethod = method.GetClassMethodSignature(fixture)
            };
            // The encoded form is kept with the test so that the same method, fixture and
            // parameters can be identified again.
            locatedTest.FrameworkMetadata[TestIdMetadataKey] = test.Encode();

            _logger.LogLine("Found MSTest test: " + locatedTest.TestName);

            return locatedTest;
        }

        /// <summary>
        /// The result lists TestProperty-derived categories first, then the method's category
        /// attributes, then the assembly's, and duplicates are kept. For example,
        /// [TestProperty("Category","Fast")] with [TestCategory("Db")] gives ["Fast","Db"].
        /// </summary>
        string[] resolveCategories(ReflectedMethod method)
        {
            var categoryAttributeBases = new[]{_names.TestCategoryBase};

            var explicitCategories = method.GetValuesFromNamedAttributes(new[] {_names.TestProperty}, getCategoryValueFromTestProperty);
            var methodCategories = method.GetValuesFromNamedAttributes(categoryAttributeBases, getCategoryValue);
            var assemblyCategories = method.Assembly.GetValuesFromNamedAttributes(categoryAttributeBases, getCategoryValue);

            return explicitCategories
                .Concat(methodCategories)
                .Concat(assemblyCategories)
                .ToArray();
        }

        string resolveDescription(ReflectedMethod method)
        {
            // Matches only an attribute declared directly on the method whose full type name is
            // exactly the Description name.
            var descriptionAttribute = method.AttributesWithoutInheritance.FirstOrDefault(a => a.AttributeType.FullName == _names.Description);
            if (descriptionAttribute == null)
                return null;

            var cecilAttribute = descriptionAttribute as CecilAttribute;
            if (cecilAttribute == null)
                return (string)descriptionAttribute.GetPropertyValue("Description");

            // From metadata, the description is the first constructor argument. With no arguments,
            // null is returned and createTest falls back to the generated display name.
            return cecilAttribute.ConstructorParameters.Length == 0 ? null : (string)cecilAttribute.ConstructorParameters[0].Value;
        }

        IEnumerable<string> getCategoryValue(ReflectedAttribute attribute)
        {
            var cecilAttribute = attribute as CecilAttribute;

            // A runtime attribute exposes its categories through the TestCategories list, which is
            // copied into an array.
            if (cecilAttribute == null)
                return ((IList<string>) attribute.GetPropertyValue("TestCategories")).ToArray();

            // A category attribute with no constructor arguments has no value that can be read
            // from metadata. A warning is recorded and the attribute adds no category.
            if (cecilAttribute.ConstructorParameters.Length == 0)
            {
                _warnings.Add(new KeyValuePair<WarningId, string>(Warnings.MSTestCustomCategoryAttributesNotSupported.Id, null));
                return new string[0];
            }

            return new[] { (string)cecilAttribute.ConstructorParameters[0].Value };
        }

        IEnumerable<string> getCategoryValueFromTestProperty(ReflectedAttribute attribute)
        {
            var cecilAttribute = attribute as CecilAttribute;

            if (cecilAttribute == null)
                return mapCategoryValue((string)attribute.GetPropertyValue("Name"), (string)attribute.GetPropertyValue("Value"));

            // A DescriptionAttribute that matches as a test property has one argument and maps to
            // "Description=<value>". Any other attribute's first two constructor arguments are
            // read as its name and value.
            if (cecilAttribute.AttributeType.ShortName == "DescriptionAttribute")
                return mapCategoryValue("Description", (string)cecilAttribute.ConstructorParameters[0].Value);

            return mapCategoryValue((string)cecilAttribute.ConstructorParameters[0].Value, (string)cecilAttribute.ConstructorParameters[1].Value);
        }

        /// <summary>
        /// ("Category","Fast") gives ["Fast"], and the name check ignores case. ("Priority","1")
        /// gives ["Priority=1"]. A null name or a null value gives an empty array.
        /// </summary>
        string[] mapCategoryValue(string name, string value)
        {
            if (name == null || value == null)
                return new string[0];

            if (name.CompareCaseInsensitive("Category"))
                return new[] { value };

            return new[] { name + "=" + value };
        }

        /// <summary>
        /// Only attributes declared directly on the type count, and an Ignore on the class drops
        /// all of its methods.
        /// </summary>
        bool canBeTestFixture(Reflection.ReflectedType type)
        {
            return type.IsAbstract == false &&
                   type.HasAttributeWithTypeNameWithoutInheritance(_names.TestClass) &&
                   !type.HasAttributeWithTypeNameWithoutInheritance(_names.Ignore);
        }

        /// <summary>
        /// Only attributes declared directly on the method count, and Ignore excludes the method
        /// even when TestMethod is present.
        /// </summary>
        bool isStandardTestMethod(ReflectedMethod method)
        {
            return method.IsAbstract == false &&
                   method.ParameterCount == 0 &&
                   method.ImplementsAttributeWithoutInheritance(_names.TestMethod) &&
                   method.ImplementsAttributeWithoutInheritance(_names.Ignore) == false;
        }

        /// <summary>
        /// Differs from a standard test only in needing parameters and DataTestMethod. Its rows are
        /// gathered separately in FindFrameworkTestsInAssembly.
        /// </summary>
        bool isDataTestMethod(ReflectedMethod method)
        {
            return method.IsAbstract == false &&
                   method.ParameterCount > 0 &&
                   method.ImplementsAttributeWithoutInheritance(_names.DataTestMethod) &&
                   method.ImplementsAttributeWithoutInheritance(_names.Ignore) == false;
        }

        /// <summary>
        /// Safe to call more than once for the same assembly. Names, apartment state and paths are
        /// refreshed on every call, but the assembly, timeout and context are fixed by the first
        /// call. A later call for a different assembly path throws.
        /// </summary>
        public void InitialiseFrameworkForExecution(TestEnvironmentConfig testEnvironmentConfig, DynamicProxy[] dynamicProxies)
        {
            _runtimeWorkspacePath = testEnvironmentConfig.RuntimeWorkspacePath;
            // When no solution directory is configured, the test assembly's own directory is used
            // in its place.
            _solutionDirectory = testEnvironmentConfig.SolutionDirectory ?? testEnvironmentConfig.TestAssemblyFilePath.Directory;

            _names = MSTestNames.GetNamesUsingReferencedAssemblies(testEnvironmentConfig.AssembliesInDomain);

            _threadApartmentState = testEnvironmentConfig.TaskSettings.Get<ThreadApartmentState>(MSTestSettings.MSTestThreadApartmentState);

            if (_testAssemblyPath == null)
            {
                _testAssemblyPath = testEnvironmentConfig.TestAssemblyFilePath;
                _defaultTimeout = testEnvironmentConfig.DefaultTimeout;

                // Reuses an assembly already loaded in the domain with the same file name.
                // Otherwise, Windows Store environments load it by name and all others load it
                // from its absolute path.
                var preloadedAssembly = AppDomainHelper.GetAssemblyByFileName(
                    AppDomain.CurrentDomain,
                    testEnvironmentConfig.TestAssemblyFilePath.GetExtensionlessFileName());

                if (preloadedAssembly == null)
                {
                    if (ExecutionEnvironment.IsWindowsStoreEnvironment)
                        preloadedAssembly = Assembly.Load(testEnvironmentConfig.TestAssemblyFilePath.GetExtensionlessFileName());
                    else
                        preloadedAssembly = Assembly.LoadFrom(testEnvironmentConfig.TestAssemblyFilePath.AbsolutePath);
                }

                _testAssembly = ReflectedAssembly.CreateFromClrAssembly(preloadedAssembly);
                // Single throws unless exactly one dynamic proxy was supplied.
                _testContext = new MSTestInterceptingContext(_names, dynamicProxies.Single());
            }

            if (_testAssemblyPath != testEnvironmentConfig.TestAssemblyFilePath)
                throw new Exception("Cannot reinitialise framework for a different target assembly");
        }

        /// <summary>
        /// Depends on InitialiseFrameworkForExecution having set the assembly path, test assembly
        /// and context.
        /// </summary>
        public void RunTests(TestTaskOutput output, TestExecutionMapSet testMapSet, TestExecutionParameters parameters)
        {
            var testAssemblyName = _testAssemblyPath.GetExtensionlessFileName();

            // Timeouts are reflected from the test assembly, and any test without one gets the
            // default timeout captured at first initialisation.
            var monitor = new TestExecutionMonitor(parameters.TestsToRun,
                                                   output,
                                                   new TimeoutValueReflector(testAssemblyName, false), 
                                                   new AbortingTestTimeoutEnforcer(),
                                                   testId => _defaultTimeout);

            MSTestWorkspace workspace = null;
            PerfTracker.TryTrackActivity("Prepare MSTest deployment directory", () =>
            {
                workspace = new MSTestWorkspace(_names, 
                                                 _solutionDirectory, 
                                                 _runtimeWorkspacePath, 
                                                 _testAssembly, 
                                                 parameters.TestsToRun.Select(t => t.TestName).ToArray());
            });

            // The standard context is given the parent of the working directory, while the Windows
            // Store context gets the working directory itself.
            if (ExecutionEnvironment.IsWindowsStoreEnvironment)
                _testContext.CreateWindowsStoreContext(workspace.TestWorkingDirectory, workspace.FixtureIdsUsingDeploymentItems);
            else
                _testContext.CreateStandardContext(Path.GetFullPath(workspace.TestWorkingDirectory + "\\.."), parameters.VisualStudioVersion, workspace.FixtureIdsUsingDeploymentItems);

            // Sets the DataDirectory value for the domain, so that data paths using it resolve to
            // the deployment directory.
            if (_names.UsesDataDirectory)
                AppDomain.CurrentDomain.SetData("DataDirectory", _testContext.TestDeploymentDirectory); 

            var listener = new MSTestListener(monitor, output, testMapSet);

            // The current directory is set inside the monitored execution, just before the runner
            // starts, so tests run from the runtime directory.
            monitor.PerformMonitoredTestExecution(() =>
            {
                Directory.SetCurrentDirectory(_testContext.TestRuntimeDirectory);

                var runner = new MSTestRunner(_names, _testAssembly, listener, _testContext, parameters.ConsiderInconclusiveTestsAsPassing);
                runner.RunTests(monitor.TestsToRun, output);
            });
        }

        /// <summary>
        /// Each call returns a new unique folder under TestResults in the solution directory.
        /// </summary>
        public DirectoryPath GetDirectoryToCleanUpOnTermination(DirectoryPath solutionDirectory)
        {
            return DirectoryPath.FromDirectory(solutionDirectory, @"TestResults\" + Guid.NewGuid());
        }

        public DirectoryPath GetCustomWorkingDirectory(DirectoryPath directoryToCleanUpOnTermination)
        {
            // The working directory is an "Out" subfolder of the cleanup directory, so it is
            // removed together with it.
            return DirectoryPath.FromDirectory(directoryToCleanUpOnTermination, "Out");
        }

        public TestFrameworkDescription GetDescription()
        {
            return new TestFrameworkDescription
                       {
                           FrameworkAssemblyNames = new[]
                                  {
                                      new TestFrameworkAssemblyName("Microsoft.VisualStudio.QualityTools.UnitTestFramework", null, null),
                                      new TestFrameworkAssemblyName("Microsoft.VisualStudio.TestPlatform.UnitTestFramework", null, null),
                                      new TestFrameworkAssemblyName("Microsoft.VisualStudio.TestPlatform.TestFramework", null, null)
                                  },
                           FrameworkName = "MSTest",
                           SupportsWindowsStoreApps = true
                       };
        }

        /// <summary>
        /// The class and test initialise and cleanup attribute names are passed to the locator.
        /// </summary>
        public IClassMethodDescriptionLocator GetClassMethodDescriptionLocator(ClassMethodData classMethodData, IDictionary<string, MemberId> codeFileIdsByFilePath)
        {
            return new DefaultClassMethodDescriptionLocator(
                classMethodData, 
                codeFileIdsByFilePath,
                new[]
                    {
                        "Microsoft.VisualStudio.TestTools.UnitTesting.ClassInitialize", 
                        "Microsoft.VisualStudio.TestTools.UnitTesting.ClassCleanup",
                        "Microsoft.VisualStudio.TestTools.UnitTesting.TestInitialize", 
                        "Microsoft.VisualStudio.TestTools.UnitTesting.TestCleanup",
                    });
        }

        public ApartmentState GetDefaultApartmentState()
        {
            // MTA is used only when the setting is explicitly MTA; every other value gives STA.
            return _threadApartmentState == ThreadApartmentState.MTA ? ApartmentState.MTA : ApartmentState.STA;
        }

        public string GetName()
        {
            return "MSTest";
        }

        /// <summary>
        /// References are checked in order: the Windows Store framework, then the classic
        /// framework, then the 2017 extensions assembly. The first match chooses the context type
        /// name. If none matches, an empty array is returned and no proxy is created. The single
        /// proxy ties that context type to MSTestContext and to this framework's type.
        /// </summary>
        public DynamicProxyInfo[] GetDynamicProxiesRequired(List<FilePath> referencedAssemblies)
        {
            // Windows Store
            var assemblyFile = referencedAssemblies.FirstOrDefault(a => a.HasSameExtensionlessFileName("Microsoft.VisualStudio.TestPlatform.UnitTestFramework"));
            string contextTypeName;
            if (assemblyFile != null)
                contextTypeName = new MSTestWindowsStoreNames().TestContextType;
            else
            {
                assemblyFile = referencedAssemblies.FirstOrDefault(a => a.HasSameExtensionlessFileName("Microsoft.VisualStudio.QualityTools.UnitTestFramework"));
                if (assemblyFile == null)
                {
                    // VS2017
                    assemblyFile = referencedAssemblies.FirstOrDefault(a => a.HasSameExtensionlessFileName("Microsoft.VisualStudio.TestPlatform.TestFramework.Extensions"));
                    contextTypeName = new MSTest2017Names().TestContextType;

                    // Not supported
                    if (assemblyFile == null)
                        return new DynamicProxyInfo[0];
                }
                else
                    contextTypeName = new MSTestStandardNames().TestContextType;
            }

            return new[]
                   {
                       new DynamicProxyInfo(assemblyFile, contextTypeName, new ModuleTypeReference(typeof(MSTestContext)), new ModuleTypeReference(GetType()))
                   };
        }
    }
}
