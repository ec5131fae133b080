/*
 * Turns MSpec runner callbacks, received as untyped objects and wrapped in reflector types, into
 * start and finish calls on the host's ExecutingTest objects. Two scopes are kept: the context
 * being run, and the test now receiving output, which is that context or one of its
 * specifications. Calls are expected in this order: context start, then start and end for each
 * specification, then context end. Each callback body runs inside TryExecute, so its exceptions
 * are logged rather than reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;

namespace nCrunch.TestExecution.Frameworks.MSpec
{
    public class MSpecListener
    {
        private readonly TestOutput _output;
        private readonly TestExecutionMapSet _mapSet;
        private readonly TestExecutionMonitor _monitor;
        /// <summary>
        /// Points at the context scope between specifications and at the running specification's
        /// test while one is active.
        /// </summary>
        private ExecutingTest _currentScope;
        /// <summary>
        /// Set only when the context's fixture id is found in the output, and cleared at context
        /// end.
        /// </summary>
        private ExecutingTest _classScope;
        private bool _considerInconclusiveTestsAsPassing;

        public MSpecListener(TestExecutionMonitor monitor, TestOutput output, TestExecutionMapSet mapSet, bool considerInconclusiveTestsAsPassing)
        {
            _considerInconclusiveTestsAsPassing = considerInconclusiveTestsAsPassing;
            _monitor = monitor;
            _output = output;
            _mapSet = mapSet;
        }

        /// <summary>
        /// An exception is passed to ITestErrorLogger and not rethrown.
        /// </summary>
        private static void TryExecute(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                ServiceLocator.Get<ITestErrorLogger>().LogException(e);
            }
        }

        #region ISpecificationPrinter Members

        public void OnContextStart(object untypedContext)
        {
            var context = new ContextReflector(untypedContext);

            TryExecute(() =>
                           {
                               Debug(nameof(OnContextStart) + "():{0}", context.Name);
                               TestId testId = TestId.CreateTestIdForFixture(context.FullName);
                               var executingTest = _output.GetTestById(testId);
                               // A context whose fixture is not among the output's tests is
                               // ignored, and both scopes stay as they were.
                               if (executingTest != null)
                               {
                                   _classScope = new ExecutingTest(_monitor, _mapSet, executingTest);
                                   _classScope.Start();
                                   _currentScope = _classScope;
                               }
                           });
        }

        public void OnContextEnd(object untypedContext)
        {
            var context = new ContextReflector(untypedContext);

            TryExecute(() =>
                           {
                               Debug(nameof(OnContextEnd) + "():{0}", context.Name);

                               var fixtureId = TestId.CreateTestIdForFixture(context.FullName);
                               var executingTest = _output.GetTestById(fixtureId);
                               if (executingTest != null)
                               {
                                   var specs = GetContextTests();
                                   // The context's elapsed time excludes the time its
                                   // specifications recorded: a context started 10s ago with specs
                                   // of 3s and 2s is reported as 5s.
                                   var errorElapsedTime = GetErrorTime(specs);
                                   // The context passes only if none of the output's tests under
                                   // this fixture failed; otherwise it gets the before/after
                                   // failure message.
                                   var isExecutedTestsPassed = specs.All(x => x.Result != ExecutedTest.ExecutionResult.Fail);
                                   _currentScope.Finish(isExecutedTestsPassed, isExecutedTestsPassed
                                       ? null
                                       : "Context failed during before/after.", DateTime.Now - _classScope.StartTime - errorElapsedTime, true);
                                   _classScope = null;
                                   _currentScope = null;  
                               }
                           });
        }

        private static TimeSpan GetErrorTime(IEnumerable<ExecutedTest> specs)
        {
            TimeSpan time = TimeSpan.Zero;

            foreach (ExecutedTest executedTest in specs)
            {
                time += executedTest.TestExecutionTime;
            }

            return time;
        }

        private IEnumerable<ExecutedTest> GetContextTests()
        {
            // Selects the output's tests whose fixture id matches the current context's id, so it
            // needs _classScope to be set.
            return _output.Tests.Where(x => x.TestId.TestFixtureId == _classScope.TestId);
        }

        public void OnSpecificationStart(object untypedSpecification)
        {
            var specification = new ReflectedSpecification(untypedSpecification);

            TryExecute(() =>
                           {
                               Debug(nameof(OnSpecificationStart) + "():{0} ({1})", specification.ContextFullName, specification.SpecificationName);
                               // Pauses the context scope while the specification runs; with no
                               // current scope this throws, and TryExecute logs the exception.
                               _currentScope.Discontinue();

                               TestId testId = GetSpecificationTestId(specification);

                               var executingTest = _output.GetTestById(testId);
                               if (executingTest != null)
                               {
                                   _currentScope = new ExecutingTest(_monitor, _mapSet, executingTest);
                                   _currentScope.Start();
                               }
                           });
        }

        private TestId GetSpecificationTestId(ReflectedSpecification specification)
        {
            // Spaces and both kinds of quote become underscores, so should be "ok" becomes
            // should_be__ok_.
            string specificationName = specification.SpecificationName.Replace(' ', '_').Replace('\"', '_').Replace('\'', '_');
            // A specification of the context itself keeps the context name as its fixture. One
            // reported under a differently named context goes under the current context's fixture,
            // with the shortened type name put before the test name.
            if (specification.ContextFullName == _classScope.TestId.FixtureNameWithParameters)
            {
                return new TestId(specification.ContextFullName, specificationName);
            }

            return ConvertGenericTypeNameToClosedTestId(specification, specificationName);
        }

        private TestId ConvertGenericTypeNameToClosedTestId(ReflectedSpecification specification, string specificationName)
        {
            return new TestId(_classScope.TestId.FixtureNameWithParameters, this.FilterGenericArguments(specification.ContextFullName) + '.' + specificationName);
        }

        /// <summary>
        /// Removes the namespace before the type name, looking for the last dot only before any
        /// '&lt;'. Ns.Spec&lt;Ns.T&gt; gives Spec&lt;Ns.T&gt;; a name with no dot, or only a
        /// leading one, is returned whole.
        /// </summary>
        private string FilterGenericArguments(string s)
        {
            var argsStart = s.IndexOf('<');
            var nonGenericPortion = argsStart >= 0 ? s.Substring(0, argsStart) : s;
            var typeNameEnd = nonGenericPortion.LastIndexOf('.');

            if (typeNameEnd > 0)
                return s.Substring(typeNameEnd + 1, s.Length - typeNameEnd - 1);

            return s;
        }

        public void OnSpecificationEnd(object untypedSpecification, object untypedResult)
        {
            var specification = new ReflectedSpecification(untypedSpecification);
            var result = new ReflectedResult(untypedResult);

            TryExecute(() =>
                           {
                               Debug(nameof(OnSpecificationEnd) + "():{0} - {1} ({2})", specification.SpecificationName, result.Succeeded, result.IgnoreMessage != null);
                               TestId testId = GetSpecificationTestId(specification);
                               // The result is applied only when the current scope is the
                               // specification just computed; either way, the current scope then
                               // goes back to the context and resumes.
                               if (_currentScope != null && _currentScope.TestId == testId)
                               {                                   
                                   var failureMessage = result.Exception.ToString();
                                   if(result.IgnoreMessage!=null)
                                       _currentScope.WriteToOutput(ReservedOutputCategories.TestResult);

                                    // An ignored specification passes only when inconclusive tests
                                    // count as passing; any other specification passes only if it
                                    // succeeded.
                                    _currentScope.Finish(result.Succeeded || (result.IgnoreMessage != null && _considerInconclusiveTestsAsPassing) , failureMessage, DateTime.Now - _currentScope.StartTime, true);
                               }

                               _currentScope = _classScope;
                               _currentScope.Continue();
                           });
        }

        public void OnFatalError(object untypedException)
        {
            var exception = new ReflectedException(untypedException);

            TryExecute(() =>
                           {
                               Debug(nameof(OnFatalError) + "():{0}", exception);
                               if (_currentScope != null)
                               {
                                  // The exception text goes to whichever scope is current, a
                                  // specification or its context; with no scope it is dropped.
                                  _currentScope.HandleException(exception.ToString());
                               }
                           });
        }
        #endregion

        private static void Debug(string format, params object[] args)
        {
            // Puts the class name in brackets before the format and passes the arguments through
            // to the ServiceLocator logger.
            ServiceLocator.Get<ILogger>().LogLine($"[{nameof(MSpecListener)}] {format}", args);
        }
    }
}
