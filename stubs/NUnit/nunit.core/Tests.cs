// Stand-in for NUnit 2's nunit.core, which no registry serves: the loaded test tree (assembly, namespace, fixture and
// parameterised suites over test methods) and how it runs, reporting to an EventListener. Written from the calls of
// the NUnit v2 module (nCrunch.Module.NUnit.Integration). Like NUnit 2's core it does not reference nunit.framework:
// attributes and assertion exceptions are recognised by their full names (see TestSuiteBuilder.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace NUnit.Core
{
	public abstract class Test : ITest
	{
		private readonly List<Test> _tests = new List<Test>();

		protected Test(string fullName, string name, int id)
		{
			TestName = new TestName { FullName = fullName, Name = name, TestID = new TestID(id) };
			RunState = RunState.Runnable;
			Categories = new ArrayList();
		}

		public TestName TestName { get; private set; }
		public abstract string TestType { get; }
		public RunState RunState { get; set; }
		public string IgnoreReason { get; set; }
		public string Description { get; set; }
		public IList Categories { get; private set; }
		public Test Parent { get; private set; }
		public Type FixtureType { get; set; }
		public string ClassName { get { return FixtureType == null ? null : FixtureType.FullName; } }
		public virtual string MethodName { get { return null; } }
		public virtual bool IsSuite { get { return false; } }
		public IList<Test> Tests { get { return IsSuite ? _tests : null; } }

		public void Add(Test test)
		{
			test.Parent = this;
			_tests.Add(test);
		}

		public abstract TestResult Run(EventListener listener, ITestFilter filter);

		/// <summary>
		/// An empty filter runs everything but explicit tests; any other filter decides for itself.
		/// </summary>
		internal bool IsSelectedBy(ITestFilter filter)
		{
			return filter.IsEmpty ? RunState != RunState.Explicit : filter.Pass(this);
		}

		internal int CountTestCases(ITestFilter filter)
		{
			return IsSuite ? _tests.Where(t => t.IsSelectedBy(filter)).Sum(t => t.CountTestCases(filter)) : 1;
		}

		internal bool SetResultFromRunState(TestResult result)
		{
			if (RunState == RunState.Ignored)
				result.SetResult(ResultState.Ignored, IgnoreReason, null);
			else if (RunState == RunState.NotRunnable)
				result.SetResult(ResultState.NotRunnable, IgnoreReason, null);
			else
				return false;
			return true;
		}

		/// <summary>
		/// Assertion outcomes arrive as exceptions of the framework, told apart by their names.
		/// </summary>
		internal static void RecordException(TestResult result, Exception exception)
		{
			if (exception is TargetInvocationException && exception.InnerException != null)
				exception = exception.InnerException;

			// A framework exception that no case below names becomes an Error in this stub. That
			// includes NUnit.Framework.SuccessException, which Assert.Pass throws, so such a test
			// is reported as an error here. NUnit 2's core, by contrast, reports it as a success.
			switch (exception.GetType().FullName)
			{
				case "NUnit.Framework.AssertionException":
					result.SetResult(ResultState.Failure, exception.Message, exception.StackTrace);
					break;
				case "NUnit.Framework.IgnoreException":
					result.SetResult(ResultState.Ignored, exception.Message, exception.StackTrace);
					break;
				case "NUnit.Framework.InconclusiveException":
					result.SetResult(ResultState.Inconclusive, exception.Message, exception.StackTrace);
					break;
				default:
					result.SetResult(ResultState.Error, exception.GetType().FullName + " : " + exception.Message, exception.StackTrace);
					break;
			}
		}

		internal static void InvokeMethodsWithAttribute(Type type, object instance, string attributeName)
		{
			foreach (var method in TestSuiteBuilder.GetMethodsWithAttribute(type, attributeName))
				method.Invoke(method.IsStatic ? null : instance, null);
		}
	}

	public class TestSuite : Test
	{
		private readonly string _testType;

		public TestSuite(string fullName, string name, string testType, int id) : base(fullName, name, id)
		{
			_testType = testType;
		}

		public override string TestType { get { return _testType; } }
		public override bool IsSuite { get { return true; } }

		protected virtual void BeforeChildren()
		{
		}

		protected virtual void AfterChildren()
		{
		}

		public override TestResult Run(EventListener listener, ITestFilter filter)
		{
			listener.SuiteStarted(TestName);
			var result = new TestResult(this);

			if (!SetResultFromRunState(result))
			{
				try
				{
					BeforeChildren();
				}
				catch (Exception e)
				{
					RecordException(result, e);
				}

				// A failed set-up leaves the children unrun; the suite carries the failure.
				if (result.IsSuccess)
				{
					foreach (var test in Tests.Where(t => t.IsSelectedBy(filter)))
						result.AddResult(test.Run(listener, filter));

					if (result.Results.Cast<TestResult>().Any(r => r.IsFailure || r.IsError))
						result.SetResult(ResultState.Failure, "One or more child tests had errors", null);
				}

				try
				{
					AfterChildren();
				}
				catch (Exception e)
				{
					if (result.IsSuccess)
						RecordException(result, e);
				}
			}

			listener.SuiteFinished(result);
			return result;
		}
	}

	/// <summary>
	/// A test class: one instance serves all its tests, between its fixture set-up and tear-down.
	/// </summary>
	public class NUnitTestFixture : TestSuite
	{
		public NUnitTestFixture(Type fixtureType, int id) : base(fixtureType.FullName, fixtureType.Name, "TestFixture", id)
		{
			FixtureType = fixtureType;
		}

		public object Fixture { get; private set; }

		protected override void BeforeChildren()
		{
			Fixture = Activator.CreateInstance(FixtureType);
			InvokeMethodsWithAttribute(FixtureType, Fixture, TestSuiteBuilder.TestFixtureSetUpAttribute);
		}

		protected override void AfterChildren()
		{
			if (Fixture != null)
				InvokeMethodsWithAttribute(FixtureType, Fixture, TestSuiteBuilder.TestFixtureTearDownAttribute);
			(Fixture as IDisposable)?.Dispose();
			Fixture = null;
		}
	}

	/// <summary>
	/// A class marked SetUpFixture: its SetUp and TearDown run once around the fixtures of its namespace.
	/// </summary>
	public class SetUpFixture : TestSuite
	{
		private object _instance;

		public SetUpFixture(Type fixtureType, int id) : base(fixtureType.FullName, fixtureType.Name, "SetUpFixture", id)
		{
			FixtureType = fixtureType;
		}

		protected override void BeforeChildren()
		{
			_instance = Activator.CreateInstance(FixtureType);
			InvokeMethodsWithAttribute(FixtureType, _instance, TestSuiteBuilder.SetUpAttribute);
		}

		protected override void AfterChildren()
		{
			if (_instance != null)
				InvokeMethodsWithAttribute(FixtureType, _instance, TestSuiteBuilder.TearDownAttribute);
			_instance = null;
		}
	}

	/// <summary>
	/// The cases of one method with TestCase rows.
	/// </summary>
	public class ParameterizedMethodSuite : TestSuite
	{
		public ParameterizedMethodSuite(string fullName, string name, Type fixtureType, int id) : base(fullName, name, "ParameterizedTest", id)
		{
			FixtureType = fixtureType;
		}
	}

	public class TestMethod : Test
	{
		public TestMethod(string fullName, string name, Type fixtureType, MethodInfo method, object[] arguments, int id) : base(fullName, name, id)
		{
			FixtureType = fixtureType;
			Method = method;
			Arguments = arguments;
		}

		public MethodInfo Method { get; private set; }
		public object[] Arguments { get; private set; }
		public override string TestType { get { return "TestMethod"; } }
		public override string MethodName { get { return Method.Name; } }

		public override TestResult Run(EventListener listener, ITestFilter filter)
		{
			listener.TestStarted(TestName);
			var result = new TestResult(this);

			if (!SetResultFromRunState(result))
			{
				var fixture = findFixture();
				try
				{
					InvokeMethodsWithAttribute(FixtureType, fixture, TestSuiteBuilder.SetUpAttribute);
					Method.Invoke(Method.IsStatic ? null : fixture, Arguments);
				}
				catch (Exception e)
				{
					RecordException(result, e);
				}

				try
				{
					InvokeMethodsWithAttribute(FixtureType, fixture, TestSuiteBuilder.TearDownAttribute);
				}
				catch (Exception e)
				{
					if (result.IsSuccess)
						RecordException(result, e);
				}
			}

			listener.TestFinished(result);
			return result;
		}

		private object findFixture()
		{
			for (var current = Parent; current != null; current = current.Parent)
			{
				var fixture = current as NUnitTestFixture;
				if (fixture != null)
					return fixture.Fixture;
			}
			return null;
		}
	}
}
