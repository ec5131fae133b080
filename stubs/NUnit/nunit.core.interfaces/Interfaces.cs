// Stand-in for NUnit 2's nunit.core.interfaces, which no registry serves: the names, states and results of the test
// tree, and the filter and listener contracts that the NUnit v2 module (nCrunch.Module.NUnit.Integration) implements.
// Written from that module's calls; nunit.core (stubs/NUnit/nunit.core) builds and runs the tree.
using System;
using System.Collections;
using System.Collections.Generic;

namespace NUnit.Core
{
	public enum RunState
	{
		NotRunnable,
		Runnable,
		Explicit,
		Ignored
	}

	public enum ResultState
	{
		Inconclusive,
		NotRunnable,
		Skipped,
		Ignored,
		Success,
		Failure,
		Error
	}

	public enum LoggingThreshold
	{
		Off,
		Error,
		Warn,
		Info,
		Debug,
		All
	}

	/// <summary>
	/// A test's identity within one loaded tree; ids are handed out in the order the tree is built.
	/// </summary>
	[Serializable]
	public class TestID
	{
		private readonly int _id;

		public TestID(int id)
		{
			_id = id;
		}

		public override string ToString()
		{
			return _id.ToString();
		}

		public override bool Equals(object obj)
		{
			return obj is TestID && ((TestID)obj)._id == _id;
		}

		public override int GetHashCode()
		{
			return _id;
		}
	}

	/// <summary>
	/// Name is the test's own part (Method, Method(1,2)); FullName adds the enclosing suites (Ns.Fixture.Method).
	/// </summary>
	[Serializable]
	public class TestName
	{
		public string Name { get; set; }
		public string FullName { get; set; }
		public TestID TestID { get; set; }

		public override string ToString()
		{
			return FullName;
		}
	}

	public interface ITest
	{
		TestName TestName { get; }
		string TestType { get; }
		RunState RunState { get; }
	}

	public interface ITestFilter
	{
		bool Pass(ITest test);
		bool Match(ITest test);
		bool IsEmpty { get; }
	}

	/// <summary>
	/// Receives the events of a run: suites and tests start and finish in tree order.
	/// </summary>
	public interface EventListener
	{
		void RunStarted(string name, int testCount);
		void RunFinished(TestResult result);
		void RunFinished(Exception exception);
		void SuiteStarted(TestName testName);
		void SuiteFinished(TestResult result);
		void TestStarted(TestName testName);
		void TestFinished(TestResult result);
	}

	[Serializable]
	public class TestOutput
	{
		public TestOutput(string text)
		{
			Text = text;
		}

		public string Text { get; private set; }
	}

	public class TestResult
	{
		private readonly List<TestResult> _results = new List<TestResult>();

		public TestResult(ITest test)
		{
			Test = test;
			ResultState = ResultState.Success;
		}

		public ITest Test { get; private set; }
		public string FullName { get { return Test.TestName.FullName; } }
		public ResultState ResultState { get; private set; }
		public string Message { get; private set; }
		public string StackTrace { get; private set; }
		public bool IsSuccess { get { return ResultState == ResultState.Success; } }
		public bool IsFailure { get { return ResultState == ResultState.Failure; } }
		public bool IsError { get { return ResultState == ResultState.Error; } }
		public IList Results { get { return _results; } }

		public void SetResult(ResultState state, string message, string stackTrace)
		{
			ResultState = state;
			Message = message;
			StackTrace = stackTrace;
		}

		public void AddResult(TestResult result)
		{
			_results.Add(result);
		}
	}

	/// <summary>
	/// What to load: the assemblies, and settings by name (AutoNamespaceSuites, UseThreadedRunner).
	/// </summary>
	[Serializable]
	public class TestPackage
	{
		public TestPackage(string name)
		{
			Name = name;
			Settings = new Hashtable();
			Assemblies = new List<string>();
		}

		public string Name { get; private set; }
		public IDictionary Settings { get; private set; }
		public IList<string> Assemblies { get; private set; }

		public bool GetSetting(string name, bool defaultValue)
		{
			return Settings.Contains(name) ? (bool)Settings[name] : defaultValue;
		}
	}
}
