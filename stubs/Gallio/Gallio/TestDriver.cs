// Part of the Gallio stand-in (see Runtime.cs): explores an assembly's MbUnit tests (fixtures and their test methods,
// recognised by the attributes' full names) and runs them, one fixture instance per fixture.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Gallio.Common.Markup.Tags;
using Gallio.Common.Messaging;
using Gallio.Common.Reflection;
using Gallio.Model.Filters;
using Gallio.Model.Messages.Exploration;
using Gallio.Model.Schema;
using Gallio.Runner.Events;
using Gallio.Runtime.Logging;

namespace Gallio.Model
{
	internal class TestDriver : ITestDriver
	{
		private const string _framework = "MbUnit.Framework.";
		private const string TestFixtureAttribute = _framework + "TestFixtureAttribute";
		private const string TestAttribute = _framework + "TestAttribute";
		private const string CategoryAttribute = _framework + "CategoryAttribute";
		private const string IgnoreAttribute = _framework + "IgnoreAttribute";
		private const string SetUpAttribute = _framework + "SetUpAttribute";
		private const string TearDownAttribute = _framework + "TearDownAttribute";

		private readonly ILogger _logger;

		public TestDriver(ILogger logger)
		{
			_logger = logger;
		}

		/// <summary>
		/// The reflection policy and the exploration options are ignored here, so every
		/// non-abstract type of each assembly is explored the same way, unlike Gallio, which hands
		/// the options to its test drivers.
		/// </summary>
		public void Describe(IReflectionPolicy reflectionPolicy, IList<ICodeElementInfo> codeElements, TestExplorationOptions testExplorationOptions, IMessageSink messageSink)
		{
			foreach (var assembly in codeElements.OfType<IAssemblyInfo>())
			{
				var root = explore(assembly);
				messageSink.Publish(new TestDiscoveredMessage(root));
				foreach (var fixture in root.Children)
				{
					messageSink.Publish(new TestDiscoveredMessage(fixture));
					foreach (var test in fixture.Children)
						messageSink.Publish(new TestDiscoveredMessage(test));
				}
			}
		}

		/// <summary>
		/// The assembly's test: its fixtures (classes with a TestFixture attribute or Test methods), each holding its test
		/// cases. A test case's id is its fixture's full name and its method's name.
		/// </summary>
		private TestData explore(IAssemblyInfo assembly)
		{
			var root = new TestData(assembly.FullName, assembly.Name, assembly.Name, assembly, false);
			foreach (var type in assembly.GetTypes().Where(t => !t.IsAbstract).OrderBy(t => t.FullName, StringComparer.Ordinal))
			{
				var methods = type.GetMethods().Where(m => hasAttribute(m, TestAttribute)).OrderBy(m => m.Name, StringComparer.Ordinal).ToList();
				if (methods.Count == 0 && !hasAttribute(type, TestFixtureAttribute))
					continue;

				var fixture = new TestData(type.FullName, type.Name, type.FullName, type, false);
				addMetadata(fixture, "Fixture");
				root.Children.Add(fixture);

				foreach (var method in methods)
				{
					var test = new TestData(type.FullName + "." + method.Name, method.Name, type.FullName + "/" + method.Name, method, true);
					addMetadata(test, "Test");
					fixture.Children.Add(test);
				}
			}
			return root;
		}

		private static void addMetadata(TestData test, string testKind)
		{
			test.Metadata.Add(MetadataKeys.TestKind, testKind);
			foreach (var attribute in test.CodeElement.GetAttributes())
			{
				var attributeType = attribute.GetType();
				if (attributeType.FullName == CategoryAttribute)
					test.Metadata.Add(MetadataKeys.Category, (string)attributeType.GetProperty("Name").GetValue(attribute, null));
				else if (attributeType.FullName == IgnoreAttribute)
					test.Metadata.Add(MetadataKeys.IgnoreReason, (string)attributeType.GetProperty("Reason").GetValue(attribute, null));
			}
		}

		private static bool hasAttribute(ICodeElementInfo element, string attributeName)
		{
			return element.GetAttributes().Any(a => a.GetType().FullName == attributeName);
		}

		/// <summary>
		/// Runs the test cases the filter set selects (all when there is none); a fixture runs when any of its cases does.
		/// </summary>
		public void Run(IAssemblyInfo assembly, FilterSet<ITestDescriptor> filterSet, TestRunnerEvents events)
		{
			var root = explore(assembly);
			var rootRun = start(events, root);
			var status = TestStatus.Passed;

			foreach (var fixture in root.Children)
			{
				var tests = fixture.Children.Where(t => filterSet == null || filterSet.Evaluate(t)).ToList();
				if (tests.Count > 0 && runFixture(events, fixture, tests) != TestStatus.Passed)
					status = TestStatus.Failed;
			}

			finish(events, root, rootRun, status);
		}

		private TestStatus runFixture(TestRunnerEvents events, TestData fixture, IList<TestData> tests)
		{
			var fixtureRun = start(events, fixture);
			var fixtureType = ((ITypeInfo)fixture.CodeElement).Resolve();
			object instance = null;
			try
			{
				instance = Activator.CreateInstance(fixtureType);
			}
			catch (Exception e)
			{
				events.NotifyLogEntrySubmitted(LogSeverity.Error, "Could not create an instance of the fixture " + fixture.FullName + ": " + e);
				addFailure(fixtureRun, e);
			}

			var status = instance == null ? TestStatus.Failed : TestStatus.Passed;
			foreach (var test in tests)
			{
				var testRun = start(events, test);
				var testStatus = instance == null ? TestStatus.Failed : runTest(instance, test, testRun);
				finish(events, test, testRun, testStatus);
				if (testStatus == TestStatus.Failed)
					status = TestStatus.Failed;
			}

			finish(events, fixture, fixtureRun, status);
			return status;
		}

		private TestStatus runTest(object instance, TestData test, TestStepRun testRun)
		{
			// An ignored test ends as Skipped with no category, whereas MbUnit reports it with
			// Gallio's Ignored outcome, which is Skipped status carrying the category "ignored".
			if (test.Metadata.ContainsKey(MetadataKeys.IgnoreReason))
				return TestStatus.Skipped;

			var console = Console.Out;
			var output = new StringWriter();
			Console.SetOut(output);
			var status = TestStatus.Passed;
			try
			{
				invokeMethodsWithAttribute(instance, SetUpAttribute);
				((IMethodInfo)test.CodeElement).Resolve().Invoke(instance, null);
			}
			catch (TargetInvocationException e)
			{
				addFailure(testRun, e.InnerException);
				status = TestStatus.Failed;
			}

			try
			{
				invokeMethodsWithAttribute(instance, TearDownAttribute);
			}
			catch (TargetInvocationException e)
			{
				if (status == TestStatus.Passed)
					addFailure(testRun, e.InnerException);
				status = TestStatus.Failed;
			}

			Console.SetOut(console);
			if (output.GetStringBuilder().Length > 0)
				testRun.TestLog.GetOrAddStream("ConsoleOutput").Body.Contents.Add(new TextTag(output.ToString()));
			return status;
		}

		private static void invokeMethodsWithAttribute(object instance, string attributeName)
		{
			foreach (var method in instance.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.GetCustomAttributes(true).Any(a => a.GetType().FullName == attributeName)))
				method.Invoke(instance, null);
		}

		private static void addFailure(TestStepRun testRun, Exception exception)
		{
			testRun.TestLog.GetOrAddStream("Failures").Body.Contents.Add(new TextTag(exception.GetType().FullName + ": " + exception.Message + Environment.NewLine + exception.StackTrace));
		}

		private static TestStepRun start(TestRunnerEvents events, TestData test)
		{
			var run = new TestStepRun(new TestStepData(test));
			events.NotifyTestStepStarted(test, run);
			return run;
		}

		private void finish(TestRunnerEvents events, TestData test, TestStepRun run, TestStatus status)
		{
			run.Result = new TestResult(new TestOutcome(status));
			run.EndTime = DateTime.Now;
			_logger.Log(LogSeverity.Debug, test.FullName + ": " + status);
			events.NotifyTestStepFinished(test, run);
		}
	}
}
