// Part of the nunit.core stand-in (see Tests.cs): loads a TestPackage into a test tree and runs it on the calling
// thread, reporting to an EventListener.
using System;
using NUnit.Core.Filters;

namespace NUnit.Core
{
	/// <summary>
	/// The core's service host; it must be initialised before a package is loaded.
	/// </summary>
	public class CoreExtensions
	{
		public static readonly CoreExtensions Host = new CoreExtensions();

		public bool Initialized { get; private set; }

		public void InitializeService()
		{
			Initialized = true;
		}
	}

	public class SimpleTestRunner
	{
		public Test Test { get; private set; }

		public bool Load(TestPackage package)
		{
			if (!CoreExtensions.Host.Initialized)
				throw new InvalidOperationException("CoreExtensions.Host must be initialised before a test package is loaded");

			Test = new TestSuiteBuilder().Build(package);
			return Test != null;
		}

		/// <summary>
		/// Runs the loaded tests the filter selects (everything but explicit tests when it is null or empty).
		/// </summary>
		public TestResult Run(EventListener listener, ITestFilter filter, bool tracing, LoggingThreshold logLevel)
		{
			filter = filter ?? new EmptyFilter();
			try
			{
				listener.RunStarted(Test.TestName.Name, Test.CountTestCases(filter));
				var result = Test.Run(listener, filter);
				listener.RunFinished(result);
				return result;
			}
			catch (Exception e)
			{
				listener.RunFinished(e);
				return null;
			}
		}
	}
}

namespace NUnit.Core.Filters
{
	/// <summary>
	/// Selects every test; a run without a filter uses it.
	/// </summary>
	public class EmptyFilter : ITestFilter
	{
		public bool Pass(ITest test)
		{
			return true;
		}

		public bool Match(ITest test)
		{
			return true;
		}

		public bool IsEmpty
		{
			get { return true; }
		}
	}
}
