/*
 * Runs one MSTest test method, including each of its data rows, and keeps track of whether it
 * passed. The test is resolved from its "MSTestId" metadata; then each run creates a fixture
 * instance, injects the TestContext, calls the TestInitialize methods, the test method and the
 * TestCleanup methods, and finally disposes the instance. Passed is reset at the start of each run
 * and can only be lowered after that, so a failure in any row or phase holds for the whole run.
 * Inconclusive exceptions are treated as passing when the project setting says so. MSTestTestCase
 * carries either one data row's arguments and display name or an error for that row.
 */
#region

using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Logging;
using nCrunch.Module.MSTest.Shared.Integration;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;

#endregion

namespace nCrunch.Module.MSTest.Integration
{
    /// <summary>
    /// Each instance covers one pending test. Run may call runTestMethod more than once when a
    /// retry attribute is present.
    /// </summary>
    internal class MSTestTest : MSTestReportingTest
    {
        private readonly MSTestResolvedTest _resolvedTest;
        private readonly ReflectedMethod _method;
        private readonly bool _considerInconclusiveTestsAsPassing;
        private MSTestNames _names;
        private readonly MSTestRetryAttribute _retryAttribute;
        private IMSTestExceptionReporter _exceptionReporter;

        public MSTestTest(MSTestNames names, ReflectedAssembly assembly, ReflectedType fixtureType, PendingTest pendingTest, MSTestInterceptingContext testContext, bool considerInconclusiveTestsAsPassing, IMSTestExceptionReporter exceptionReporter)
            : base(names, pendingTest.TestName, fixtureType, testContext)
        {
            _names = names;
            _exceptionReporter = exceptionReporter;
            // The cast to ClrAssembly means this only works with assemblies loaded through the CLR
            // reflection layer.
            _resolvedTest = MSTestResolvedTest.DecodeAndResolve((ClrAssembly)assembly, pendingTest.FrameworkMetadata["MSTestId"]);

            // Null when the test could not be resolved to a method; runTestMethod checks this
            // before using _method.
            _method = _resolvedTest.ResolvedMethod?.AsMethod();

            _retryAttribute = MSTestRetryAttribute.TryResolveFromMethod(_method, _names);

            _considerInconclusiveTestsAsPassing = considerInconclusiveTestsAsPassing;
        }

        /// <summary>
        /// Runs once, then hands runTestMethod to the retry attribute only when the first run
        /// failed and the method carries a retry attribute.
        /// </summary>
        [DebuggerStepThrough]
        public void Run()
        {
            runTestMethod();
            if (!Passed && _retryAttribute != null)
            {
                _retryAttribute.Retry(runTestMethod);
            }
        }

        /// <summary>
        /// Returns Passed after the test runs normally, true with Passed false when the test cannot
        /// run at all, and false when resolving or running the data rows throws. The retry
        /// attribute receives this value.
        /// </summary>
        [DebuggerStepThrough]
        public bool runTestMethod()
        {
            // Reset so that a retried run does not carry over the previous run's result.
            Passed = true;

            // Tests with the DataSource attribute are refused, not run.
            if (isDataDrivenTest())
            {
                Console.Write("NCrunch does not support MSTest data driven tests");
                Passed = false;
                return true;
            }

            if (_method == null)
            {
                Console.Write("Unable to resolve the physical test method.  Please rebuild all dependencies and try again.");
                Passed = false;
                return true;
            }

            if (!_method.IsPublic)
            {
                Console.Write("Test method must be public");
                Passed = false;
                return true;
            }

            // Tests with a data supplier run once per data row; the others run once with no
            // arguments.
            if (_resolvedTest.DataSupplier != null)
            {
                try
                {
                    var testCases = _resolvedTest.DataSupplier.GetParameters(FixtureType, _resolvedTest.ResolvedMethod, _names);

                    // A null row list counts as a failure and nothing further is written here.
                    if (testCases == null)
                    {
                        Passed = false;
                        return true;
                    }

                    if (_resolvedTest.Notation != null)
                        Console.WriteLine(_resolvedTest.Notation + "\r\n");

                    // Rows share Passed, so a single failing row fails the test. For example, with
                    // rows 1, 2 and 3 where row 2 fails, Passed ends false even though row 3
                    // passes.
                    Passed = true;
                    foreach (var testCase in testCases)
                    {
                        Console.WriteLine("\r\n\r\n--------- " + _method.Name + " (" + testCase.Parameters.JoinAsStringsWithNullTolerance(", ") + ") " + testCase.DisplayName);

                        // A row that could not be built is reported and skipped, and the remaining
                        // rows still run.
                        if (testCase.ErrorMessage != null)
                        {
                            Passed = false;
                            Console.WriteLine(testCase.ErrorMessage);
                            continue;
                        }

                        runTestCase(testCase.Parameters);
                    }
                }
                catch (Exception ex)
                {
                    _exceptionReporter.ReportException(ex);
                    Passed = false;
                    // Exceptions thrown while running rows are caught here too, not just those
                    // from GetParameters.
                    return false;
                }
            }
            else
            {
                runTestCase(null);
            }
            return Passed;
        }

        /// <summary>
        /// One full lifecycle on a new fixture instance. Cleanup and Dispose are skipped when the
        /// instance, an initialize method or the cleanup visibility check fails.
        /// </summary>
        private void runTestCase(object[] dynamicDataSourceParameters)
        {
            // The outcome enum belongs to the test framework the test assembly uses, so it is set
            // through Enum.Parse on the type supplied by the context rather than by a compile-time
            // value.
            TestContext.CurrentContext.CurrentTestOutcome = Enum.Parse(TestContext.UnitTestOutcomeType, "Unknown");

            var fixtureInstance = tryCreateFixtureInstance();
            if (fixtureInstance == null)
                return;

            prepareTestContextForFixtureInstance(fixtureInstance);

            // A failing initialize stops this row before the test method, cleanup and Dispose.
            if (!tryExecuteInitializeMethods(fixtureInstance))
                return;

            executeMainTestMethod(fixtureInstance, dynamicDataSourceParameters);

            // Any non-public cleanup method fails the row and skips all cleanup, including
            // Dispose.
            var cleanupMethods = GetAttributedMethods(_names.TestCleanup);
            if (cleanupMethods.Any(i => !i.IsPublic))
            {
                Console.WriteLine("TestCleanup methods must be public");
                Passed = false;
                return;
            }
            executeCleanup(fixtureInstance, cleanupMethods);
        }

        /// <summary>
        /// Returns null after reporting the failure, so the caller just stops this row.
        /// </summary>
        private object tryCreateFixtureInstance()
        {
            try
            {
                var fixtureType = (Type)((ClrType)FixtureType).UnderlyingType;
                return callConstructor(fixtureType);
            }
            catch (Exception ex)
            {
                // ConstructorInfo.Invoke wraps exceptions thrown by the constructor in a
                // TargetInvocationException; one level is unwrapped so the test's own exception is
                // reported.
                if (ex.InnerException != null)
                    ex = ex.InnerException;
                _exceptionReporter.ReportException(ex);
                Passed = false;
                return null;
            }
        }

        /// <summary>
        /// Looks only at public constructors. A constructor taking just the TestContext is
        /// preferred over a parameterless one, and if neither exists a UserException is thrown.
        /// </summary>
        private object callConstructor(Type fixtureType)
        {
            var constructors = fixtureType.GetConstructors();

            foreach (var constructor in constructors)
            {
                var parameters = constructor.GetParameters();
                // The parameter type is matched by its full name string, so a TestContext type
                // from any loaded framework assembly is accepted.
                if (parameters.Length == 1 && parameters[0].ParameterType.FullName == _names.TestContextNamespace + "." + _names.TestContextShortTypeName)
                    return constructor.Invoke(new object[] { TestContext.ContextProxy });
            }

            foreach (var constructor in constructors)
            {
                if (constructor.GetParameters().Length == 0)
                    return constructor.Invoke(new object[] { });
            }

            throw new UserException($"Unable to find a suitable constructor for the fixture type '{fixtureType.FullName}'.  A test class must implement a parameterless constructor or a constructor that takes a TestContext as its sole argument.");
        }

        /// <summary>
        /// Returns false when a method is not public or when one throws; the remaining initialize
        /// methods are not called after the first exception.
        /// </summary>
        private bool tryExecuteInitializeMethods(object fixtureInstance)
        {
            ReflectedMethod[] initializeMethods = GetAttributedMethods(_names.TestInitialize);
            if (initializeMethods.Any(i => !i.IsPublic))
            {
                Console.WriteLine("TestInitialize methods must be public");
                Passed = false;
                return false;
            }

            // Calls the methods in the reverse of the order GetAttributedMethods returns them.
            foreach (var method in initializeMethods.Reverse())
            {
                var exception = ((ClrMethod)method).InvokeWithUnwrappedTaskException(fixtureInstance);
                if (exception != null)
                {
                    _exceptionReporter.ReportException(exception);
                    // With the inconclusive-as-passing setting, an inconclusive exception leaves
                    // Passed alone, but the test method still does not run for this row.
                    if (!exceptionIsInconclusivePass(exception))
                    {
                        Passed = false;
                    }
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Invokes the test and then works out the pass state and context outcome from the
        /// exception it returned and any expected exception declared on the method.
        /// </summary>
        private void executeMainTestMethod(object fixtureInstance, object[] dynamicDataSourceParameters)
        {
            var expectedException = MSTestExpectedException.IdentifyExpectedExceptionFromMethod(_names, _method);

            var exception = _resolvedTest.Invoke(fixtureInstance, dynamicDataSourceParameters);

            // The "did not throw" message is skipped for inconclusive exceptions, so that case is
            // reported only as inconclusive.
            if (expectedException != null &&
                !expectedException.IsMatchForException(exception) &&
                !exceptionIsInconclusiveException(exception))
            {
                Console.WriteLine("Test method {0} did not throw expected exception {1}. {2}", _method.FullName, expectedException.Name, expectedException.NoExceptionMessage ?? string.Empty);
            }

            // A row passes when no exception was expected and none was thrown, when an expected
            // exception matched, or when an inconclusive exception counts as a pass. For example,
            // if ArgumentException is expected and the test throws it, Passed stays true; if it
            // throws nothing, Passed becomes false.
            Passed = Passed && (((expectedException == null && exception == null) || exceptionIsInconclusivePass(exception))
                     || (expectedException != null && (expectedException.IsMatchForException(exception) || exceptionIsInconclusivePass(exception))));

            // Inconclusive wins over Passed and Failed, even when the setting makes the row count
            // as failed.
            if (exceptionIsInconclusiveException(exception))
            {
                Console.WriteLine("\r\n\r\nNCrunch: This test reported an inconclusive result.  You can adjust whether NCrunch should treat this result as a pass by using the 'Consider inconclusive tests as passing' NCrunch project-level configuration setting.");
                TestContext.CurrentContext.CurrentTestOutcome = Enum.Parse(TestContext.UnitTestOutcomeType, "Inconclusive");
            }
            else if (Passed)
            {
                TestContext.CurrentContext.CurrentTestOutcome = Enum.Parse(TestContext.UnitTestOutcomeType, "Passed");
            }
            else
            {
                TestContext.CurrentContext.CurrentTestOutcome = Enum.Parse(TestContext.UnitTestOutcomeType, "Failed");
            }

            // The exception is reported even when it matched the expected exception and the row
            // passed.
            if (exception != null)
            {
                _exceptionReporter.ReportException(exception);
            }
        }

        /// <summary>
        /// Every cleanup method is called even after one throws, but a failure is only reported
        /// while Passed is still true. An exception after an earlier failure is not reported.
        /// </summary>
        private void executeCleanup(object fixtureInstance, ReflectedMethod[] cleanupMethods)
        {
            foreach (var method in cleanupMethods)
            {
                var exception = method.Invoke(fixtureInstance);
                if (exception != null && Passed)
                {
                    _exceptionReporter.ReportException(exception);
                    Passed = false;
                }
            }

            // Dispose follows the same rule: only its first failure is reported, and only if
            // nothing failed before.
            var disposable = fixtureInstance as IDisposable;
            if (disposable != null)
            {
                try
                {
                    disposable.Dispose();
                }
                catch (Exception ex)
                {
                    if (Passed)
                    {
                        _exceptionReporter.ReportException(ex);
                        Passed = false;
                    }
                }
            }
        }

        /// <summary>
        /// True only when the project setting is on and the exception is the framework's
        /// inconclusive exception.
        /// </summary>
        private bool exceptionIsInconclusivePass(Exception exception) => _considerInconclusiveTestsAsPassing && exceptionIsInconclusiveException(exception);

        /// <summary>
        /// Matched by exact full type name, so subclasses of the inconclusive exception are not
        /// treated as inconclusive.
        /// </summary>
        private bool exceptionIsInconclusiveException(Exception exception) => exception != null && exception.GetType().FullName == "Microsoft.VisualStudio.TestTools.UnitTesting.AssertInconclusiveException";

        /// <summary>
        /// Sets the test name on the context and assigns the context proxy to a public writable
        /// property named TestContext on the fixture, when it has one.
        /// </summary>
        private void prepareTestContextForFixtureInstance(object fixtureInstance)
        {
            TestContext.CurrentContext.TestName = _method.Name;

            PropertyInfo contextProperty = null;
            // GetProperty throws AmbiguousMatchException when more than one public property has
            // this name; in that case the proxy is not injected.
            try
            {
                contextProperty = fixtureInstance.GetType().GetProperty("TestContext");
            }
            catch
            {
                return;
            }

            if (contextProperty != null && contextProperty.CanWrite)
            {
                contextProperty.SetValue(fixtureInstance, TestContext.ContextProxy, new object[] { });
            }
        }

        /// <summary>
        /// False for an unresolved method, so the later null check produces the resolution message
        /// instead.
        /// </summary>
        private bool isDataDrivenTest()
        {
            if (_method == null)
                return false;

            return _method.AttributesWithoutInheritance.Any(a => a.AttributeType.FullName == _names.DataSource);
        }
    }

    /// <summary>
    /// One data row: either its arguments and display name, or an error message with empty
    /// arguments.
    /// </summary>
    public class MSTestTestCase
    {
        /// <summary>
        /// One shared empty array is used for every error row, so Parameters is not null on that
        /// path.
        /// </summary>
        private static object[] _noParameters = new object[0];

        public MSTestTestCase(object[] parameters, string displayName)
        {
            Parameters = parameters;
            DisplayName = displayName;
        }

        public MSTestTestCase(string errorMessage)
        {
            ErrorMessage = errorMessage;
            Parameters = _noParameters;
        }

        public object[] Parameters { get; private set; }
        public string DisplayName { get; private set; }
        public string ErrorMessage { get; private set; }
    }
}
