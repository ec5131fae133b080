// Part of the Gallio stand-in (see Runtime.cs): test isolation, and the test runner, which runs a package's tests
// as an isolated task inside the context of a named isolation provider and raises its events.
using System;
using Gallio.Model;
using Gallio.Model.Isolation;
using Gallio.Model.Schema;
using Gallio.Runner.Events;
using Gallio.Runtime;
using Gallio.Runtime.Hosting;
using Gallio.Runtime.Logging;
using Gallio.Common.Reflection;

namespace Gallio.Model.Isolation
{
	/// <summary>
	/// Work to be done inside an isolation context (in the context's host).
	/// </summary>
	public abstract class IsolatedTask
	{
		public object Run(object[] args)
		{
			return RunImpl(args);
		}

		protected abstract object RunImpl(object[] args);
	}

	public class TestIsolationOptions
	{
	}

	public interface ITestIsolationContext : IDisposable
	{
		object RunIsolatedTask<TIsolatedTask>(HostSetup hostSetup, object[] args) where TIsolatedTask : IsolatedTask, new();
	}

	public interface ITestIsolationProvider
	{
		ITestIsolationContext CreateContext(TestIsolationOptions testIsolationOptions, ILogger logger);
	}

	public abstract class BaseTestIsolationProvider : ITestIsolationProvider
	{
		public ITestIsolationContext CreateContext(TestIsolationOptions testIsolationOptions, ILogger logger)
		{
			return CreateContextImpl(testIsolationOptions, logger);
		}

		protected abstract ITestIsolationContext CreateContextImpl(TestIsolationOptions testIsolationOptions, ILogger logger);
	}

	/// <summary>
	/// Runs each task in a host made by the host factory; subclasses decide how the task is handed to the host.
	/// </summary>
	public abstract class HostedTestIsolationContext : ITestIsolationContext
	{
		private readonly IHostFactory _hostFactory;
		private readonly ILogger _logger;

		protected HostedTestIsolationContext(IHostFactory hostFactory, TestIsolationOptions testIsolationOptions, ILogger logger)
		{
			_hostFactory = hostFactory;
			TestIsolationOptions = testIsolationOptions;
			_logger = logger;
		}

		public TestIsolationOptions TestIsolationOptions { get; private set; }

		public object RunIsolatedTask<TIsolatedTask>(HostSetup hostSetup, object[] args) where TIsolatedTask : IsolatedTask, new()
		{
			using (var host = _hostFactory.CreateHost(hostSetup, _logger))
				return InvokeTask(host, new TIsolatedTask(), args);
		}

		protected abstract object InvokeTask<TIsolatedTask>(IHost host, TIsolatedTask isolatedTask, object[] args) where TIsolatedTask : IsolatedTask;

		public void Dispose()
		{
		}
	}
}

namespace Gallio.Runner.Events
{
	public class TestStepStartedEventArgs : EventArgs
	{
		public TestStepStartedEventArgs(TestData test, TestStepRun testStepRun)
		{
			Test = test;
			TestStepRun = testStepRun;
		}

		public TestData Test { get; private set; }
		public TestStepRun TestStepRun { get; private set; }
	}

	public class TestStepFinishedEventArgs : EventArgs
	{
		public TestStepFinishedEventArgs(TestData test, TestStepRun testStepRun)
		{
			Test = test;
			TestStepRun = testStepRun;
		}

		public TestData Test { get; private set; }
		public TestStepRun TestStepRun { get; private set; }
	}

	public class LogEntrySubmittedEventArgs : EventArgs
	{
		public LogEntrySubmittedEventArgs(LogSeverity severity, string message)
		{
			Severity = severity;
			Message = message;
		}

		public LogSeverity Severity { get; private set; }
		public string Message { get; private set; }
	}

	public interface ITestRunnerEvents
	{
		event EventHandler<TestStepStartedEventArgs> TestStepStarted;
		event EventHandler<TestStepFinishedEventArgs> TestStepFinished;
		event EventHandler<LogEntrySubmittedEventArgs> LogEntrySubmitted;
	}

	internal class TestRunnerEvents : ITestRunnerEvents
	{
		public event EventHandler<TestStepStartedEventArgs> TestStepStarted;
		public event EventHandler<TestStepFinishedEventArgs> TestStepFinished;
		public event EventHandler<LogEntrySubmittedEventArgs> LogEntrySubmitted;

		public void NotifyTestStepStarted(TestData test, TestStepRun run)
		{
			TestStepStarted?.Invoke(this, new TestStepStartedEventArgs(test, run));
		}

		public void NotifyTestStepFinished(TestData test, TestStepRun run)
		{
			TestStepFinished?.Invoke(this, new TestStepFinishedEventArgs(test, run));
		}

		public void NotifyLogEntrySubmitted(LogSeverity severity, string message)
		{
			LogEntrySubmitted?.Invoke(this, new LogEntrySubmittedEventArgs(severity, message));
		}
	}
}

namespace Gallio.Runner
{
	public class TestRunnerOptions
	{
	}

	public interface ITestRunner
	{
		ITestRunnerEvents Events { get; }
		void Initialize(TestRunnerOptions testRunnerOptions, ILogger logger);
		void Run(TestPackage testPackage, TestExplorationOptions testExplorationOptions, TestExecutionOptions testExecutionOptions);
	}

	public static class TestRunnerUtils
	{
		/// <summary>
		/// A runner whose tests run in the contexts of the isolation provider plug-in registered under that name.
		/// </summary>
		public static ITestRunner CreateTestRunnerByName(string name)
		{
			return new TestRunner(RuntimeAccessor.Instance.ResolveByName<ITestIsolationProvider>(name));
		}
	}

	internal class TestRunner : ITestRunner
	{
		private readonly ITestIsolationProvider _isolationProvider;
		private readonly TestRunnerEvents _events = new TestRunnerEvents();
		private ILogger _logger;

		public TestRunner(ITestIsolationProvider isolationProvider)
		{
			_isolationProvider = isolationProvider;
		}

		public ITestRunnerEvents Events { get { return _events; } }

		public void Initialize(TestRunnerOptions testRunnerOptions, ILogger logger)
		{
			_logger = logger;
		}

		public void Run(TestPackage testPackage, TestExplorationOptions testExplorationOptions, TestExecutionOptions testExecutionOptions)
		{
			if (_logger == null)
				throw new InvalidOperationException("The test runner must be initialised before it runs");

			// The exploration options are dropped here, so they have no effect in this stub,
			// whereas Gallio uses them when it explores the package before running it.
			using (var context = _isolationProvider.CreateContext(new TestIsolationOptions(), _logger))
				context.RunIsolatedTask<RunTestsTask>(new HostSetup(), new object[] { testPackage, testExecutionOptions, _events, _logger });
		}

		private class RunTestsTask : IsolatedTask
		{
			protected override object RunImpl(object[] args)
			{
				var testPackage = (TestPackage)args[0];
				var driver = new TestDriver((ILogger)args[3]);
				foreach (var file in testPackage.Files)
					driver.Run(Reflector.NativeReflectionPolicy.LoadAssemblyFrom(file.FullName), ((TestExecutionOptions)args[1]).FilterSet, (TestRunnerEvents)args[2]);
				return null;
			}
		}
	}
}
