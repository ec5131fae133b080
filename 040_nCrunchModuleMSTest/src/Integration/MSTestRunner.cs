/*
 * Runs the selected MSTest tests of one assembly: it finds and invokes the assembly-level
 * initialize method, runs each fixture's tests grouped by fixture name, then finds and invokes the
 * assembly-level cleanup method. Assembly-level failure text builds up in one string across these
 * steps. If that string is non-empty at the end, every test in the task output is forced to
 * Inconclusive with the text appended to its trace output. The current directory is switched for
 * each fixture and, once everything has run, set to the test assembly's directory. Listener
 * callbacks bracket each fixture and each test so results can be reported as they happen.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Module.MSTest.Shared.Integration;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;

#endregion

namespace nCrunch.Module.MSTest.Integration
{
    internal class MSTestRunner
    {
        #region Constructors

        /// <summary>
        /// Only stores its arguments; nothing is resolved until RunTests is called.
        /// </summary>
        public MSTestRunner(MSTestNames names, ReflectedAssembly testAssembly, MSTestListener listener, MSTestInterceptingContext testContext, bool considerInconclusiveTestsAsPassing)
        {
            _names = names;
            _testContext = testContext;
            _listener = listener;
            _testAssembly = testAssembly;
            _considerInconclusiveTestsAsPassing = considerInconclusiveTestsAsPassing;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Steps run in a fixed order: assembly initialize, then the tests only if there is no
        /// failure so far, then assembly cleanup, then the failure report, then resetting the
        /// directory.
        /// </summary>
        public void RunTests(IList<PendingTest> testsToRun, TestTaskOutput testOutput)
        {
            var assemblyFailure = string.Empty;

            ReflectedMethod assemblyInitializeMethod = null;
            // Any test class method carrying the attribute but failing the signature check writes
            // its message into assemblyFailure, which then blocks test execution below.
            assemblyInitializeMethod = getAssemblyMethodWithAttribute(ref assemblyFailure, _names.AssemblyInitialize, hasProperInitializeSignature);

            // Initialize is skipped both when no proper method exists and when a bad signature was
            // found, even if a proper one was also found.
            if (assemblyFailure == string.Empty && assemblyInitializeMethod != null)
            {
                Logger.LogLine("Executing AssemblyInitialize: {0}.{1}", assemblyInitializeMethod.DeclaringType.FullName, assemblyInitializeMethod.Name);

                Exception assemblyMethodException = null;
                // InvokeStatic returns the thrown exception instead of throwing, so it is captured
                // here and turned into failure text after the tracked activity ends.
                PerfTracker.TryTrackUnreliableActivity("Invoke AssemblyInitialize", () => {
                                                                                        assemblyMethodException = assemblyInitializeMethod.InvokeStatic(_testContext.ContextProxy);
                                                                                    });

                if (assemblyMethodException != null)
                    assemblyFailure = assemblyMethodException.ToString();
            }

            // Tests run only when initialize found no signature problem and did not throw.
            if (assemblyFailure == string.Empty)
            {
                PerfTracker.TryTrackUnreliableActivity("Execute tests within assembly", () => {
                                                                                            runTestsWithinAssembly(testsToRun, testOutput);
                                                                                        });
            }

            // Cleanup is looked up and invoked even when initialize failed or the tests were
            // skipped. Because assemblyFailure is passed in already holding any earlier failure
            // text, the signature hint is appended whenever that string is non-empty.
            var assemblyCleanupMethod = getAssemblyMethodWithAttribute(ref assemblyFailure, _names.AssemblyCleanup, hasProperCleanupSignature);
            if (assemblyCleanupMethod != null)
            {
                Logger.LogLine("Executing AssemblyCleanup: {0}.{1}", assemblyCleanupMethod.DeclaringType.FullName, assemblyCleanupMethod.Name);

                Exception assemblyMethodException = null;
                PerfTracker.TryTrackUnreliableActivity("Invoke AssemblyCleanup", () => {
                                                                                    // The argument list follows the accepted shape: no
                                                                                    // arguments for a parameterless cleanup, otherwise
                                                                                    // the TestContext proxy.
                                                                                    assemblyMethodException = assemblyCleanupMethod.ParameterCount == 0 ? assemblyCleanupMethod.InvokeStatic() : assemblyCleanupMethod.InvokeStatic(_testContext.ContextProxy);
                                                                                });

                if (assemblyMethodException != null)
                    assemblyFailure += assemblyMethodException.ToString();
            }

            // A failure at assembly level marks all tests in the output, including ones that
            // already ran and passed inside runTestsWithinAssembly.
            if (assemblyFailure != string.Empty)
            {
                Logger.LogLine("Global failure impacting all tests: " + assemblyFailure);
                forceFailureOnTests(testOutput.Tests, "Assembly initialize/cleanup failed: " + assemblyFailure);
            }

            // setCurrentDirectory moves the process into a runtime or deployment directory for
            // each fixture; this puts it back to the folder that holds the test assembly.
            Directory.SetCurrentDirectory(_testAssembly.FilePath.Directory.AbsolutePath);
        }

        /// <summary>
        /// Scans every test class and returns the first method, in getTestClasses order, that has
        /// the attribute and a proper signature; matching methods in later classes are ignored. The
        /// failure text is built through the ref parameter, and null is returned when nothing
        /// proper is found.
        /// </summary>
        private ReflectedMethod getAssemblyMethodWithAttribute(ref string globalFailure, string attributeName, Func<ReflectedMethod, bool> properSignature)
        {
            ReflectedMethod toReturn = null;
            foreach (var testClass in getTestClasses())
            {
                var matchingMethods = testClass.Methods.Where(m => m.ImplementsAttributeWithoutInheritance(attributeName)).ToList();

                if (matchingMethods.Any(m => !properSignature(m)))
                {
                    // This filter uses the signature check that was passed in, so it matches
                    // properSignature.
                    foreach (var errorMethod in matchingMethods.Where(m => !properSignature(m)))
                        globalFailure = errorMethod.FullName + " has an incorrect signature." + Environment.NewLine;
                }

                // A class may hold both bad and proper methods; the proper one can still be
                // returned while the failure text is also set.
                var proper = matchingMethods.FirstOrDefault(properSignature);
                if (proper != null && toReturn == null)
                    toReturn = proper;
            }

            // The hint is added once at the end and only when some failure text exists.
            if (globalFailure != string.Empty)
                globalFailure += Environment.NewLine + "The method must be static, public, does not return a value and should take a single parameter of type TestContext. Additionally, if you are using async-await in method then return-type must be Task.";
            return toReturn;
        }

        /// <summary>
        /// Matches the context type by namespace and short name taken from MSTestNames rather than
        /// by a loaded Type.
        /// </summary>
        private bool isTestContextType(ReflectedType type)
        {
            return type.Namespace == _names.TestContextNamespace && type.ShortName == _names.TestContextShortTypeName;
        }

        private bool hasProperInitializeSignature(ReflectedMethod m)
        {
            // Requires static and exactly one parameter whose type is the TestContext type; the
            // parameter count is checked first, so First() is never called on an empty list.
            return m.ParameterCount == 1 
                   && isTestContextType(m.ParameterTypes.First()) 
                   && m.IsStatic;
        }

        /// <summary>
        /// MSTest 3.8 and later also take a cleanup with a single TestContext parameter.
        /// </summary>
        private bool hasProperCleanupSignature(ReflectedMethod m)
        {
            // Because && binds tighter than ||, this reads as (no parameters and static) or the
            // initialize shape. For example, a static Cleanup() passes, a static
            // Cleanup(TestContext) passes, and an instance Cleanup() fails.
            return m.ParameterCount == 0
                   && m.IsStatic
                   || hasProperInitializeSignature(m);
        }

        /// <summary>
        /// Reports each test as not run, not as failed; the message is appended to any trace output
        /// already there.
        /// </summary>
        private void forceFailureOnTests(IEnumerable<ExecutedTest> tests, string failureMessage)
        {
            foreach (var test in tests)
            {
                test.Result = ExecutedTest.ExecutionResult.Inconclusive;
                test.TraceOutput = test.TraceOutput == null ? failureMessage : test.TraceOutput + failureMessage;

                _listener.TestFailedToRun(test.TestName);
            }
        }

        [DebuggerStepThrough]
        [SuppressMessage("ReSharper", "CoVariantArrayConversion")]
        [SuppressMessage("ReSharper", "EnumerableMethodCallMayBeConvertedInvocation")]
        private void runTestsWithinAssembly(IList<PendingTest> testsToRun, TestTaskOutput testOutput)
        {
            // GroupBy keeps fixtures in the order their first test appears in testsToRun, and each
            // group's tests in their original order.
            foreach (var fixture in testsToRun.GroupBy(t => t.TestName.TestFixtureName))
            {
                var firstTestInFixtureGroup = fixture.First();

                // The fixture type is resolved from the first test's class name, so every test in
                // a group is assumed to share that class.
                var resolvedFixture = new MSTestFixture(_names, _testAssembly, fixture.Key, _testAssembly.GetTypeByFullName(firstTestInFixtureGroup.ClassMethod.ClassNameWithNamespace), fixture.ToArray(), _testContext, _considerInconclusiveTestsAsPassing, _listener);

                // The class name is set on the shared context before fixture initialization, so
                // class-level setup code already sees it.
                _testContext.CurrentContext.FullyQualifiedTestClassName = resolvedFixture.FixtureType.FullName;

                // The directory is chosen before FixtureStarted and TryInitialize, so fixture
                // setup runs in the deployment or runtime directory.
                setCurrentDirectory(resolvedFixture.TestName);

                _listener.FixtureStarted( resolvedFixture );

                bool fixtureFailed;
                // Tests and fixture cleanup run only when fixture initialization succeeds; after a
                // failed initialize no cleanup is attempted.
                if (resolvedFixture.TryInitialize())
                {
                    foreach (var test in resolvedFixture.Tests)
                    {
                        _listener.TestStarted(test);
                        test.Run();
                        _listener.TestFinished(test);
                    }
                    // A failed fixture cleanup counts as a fixture failure even though every test
                    // has already run.
                    fixtureFailed = !resolvedFixture.TryCleanup();
                }
                else
                {
                    fixtureFailed = true;
                }

                // The forced result overwrites whatever the fixture's tests reported, using this
                // group's tests as listed in testOutput.
                if (fixtureFailed)
                    forceFailureOnTests(fixture.Select(p => testOutput.GetTestByName(p.TestName)), "Parent fixture failed");

                _listener.FixtureFinished(resolvedFixture);
            }
        }

        /// <summary>
        /// For IdeVersion below 11 the runtime directory is always used. Otherwise fixtures listed
        /// in FixtureIdsUsingDeploymentItems get the current deployment directory, and all others
        /// get the runtime directory.
        /// </summary>
        private void setCurrentDirectory(TestName testFixtureName)
        {
            string working;
            if ((int)_testContext.IdeVersion < 11)
            {
                working = _testContext.TestRuntimeDirectory;
            }
            else if (_testContext.FixtureIdsUsingDeploymentItems.Contains(testFixtureName))
            {
                working = _testContext.CurrentContext.DeploymentDirectory;
            }
            else
            {
                working = _testContext.TestRuntimeDirectory;
            }
            Directory.SetCurrentDirectory(working);
        }

        /// <summary>
        /// Returns static methods of all test classes; it is evaluated lazily on each enumeration.
        /// </summary>
        private IEnumerable<ReflectedMethod> getTestClassStaticMethods()
        {
            return getTestClasses().SelectMany(t => t.Methods).Where(m => m.IsStatic);
        }

        /// <summary>
        /// A test class is any flattened type that directly carries the TestClass attribute; the
        /// attribute is not inherited from a base class.
        /// </summary>
        private IEnumerable<ReflectedType> getTestClasses()
        {
            return _testAssembly.GetFlattenedTypes().Where(t => t.HasAttributeWithTypeNameWithoutInheritance(_names.TestClass));
        }

        #endregion

        #region Private members

        private readonly ReflectedAssembly _testAssembly;
        private readonly MSTestListener _listener;
        private readonly MSTestInterceptingContext _testContext;
        private readonly bool _considerInconclusiveTestsAsPassing;
        private MSTestNames _names;

        #endregion
    }
}
