/*
 * Holds the MSTestContext that tests see through a dynamic proxy. The constructor loads the MSTest
 * framework assembly named by the name set and finds its outcome enum type. CreateStandardContext
 * must run before ContextProxy or CurrentContext are read, since both stay null until then. Each
 * call replaces both the context and the proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSTest.Integration
{
	public class MSTestInterceptingContext
	{
		private MSTestContext _context;
		private object _proxy;
		private DynamicProxy _dynamicProxy;

		public MSTestInterceptingContext(MSTestNames names, DynamicProxy dynamicProxy)
		{
			_dynamicProxy = dynamicProxy;
			var frameworkAssembly = NCrunchAssembly.Load(new AssemblyName(names.UnitTestAssemblyFileName));
			UnitTestOutcomeType = frameworkAssembly.GetType(names.UnitTestOutcomeType);
		}

		public object ContextProxy => _proxy;

		public Type UnitTestOutcomeType { get; private set; }

		public MSTestContext CurrentContext => _context;

		public HashSet<TestName> FixtureIdsUsingDeploymentItems { get; private set; }

		private void createCancellationToken()
		{
			// CancellationTokenSource is looked up in the assembly that holds string. If it is not
			// found, the context's token source is left unset.
			var cancellationToken = ExecutionPlatform.GetAssembly(typeof(string)).GetType("System.Threading.CancellationTokenSource");
			if (cancellationToken != null)
				_context.CancellationTokenSource = Activator.CreateInstance(cancellationToken);
		}

		public void CreateStandardContext(DirectoryPath testWorkingDirectory, string testRootDirectory, IDEVersion ideVersion, HashSet<TestName> fixtureIdsUsingDeploymentItems)
		{
			// The runtime directory later becomes the process's current directory during test
			// execution.
			TestRuntimeDirectory = testWorkingDirectory.AbsolutePath;
			_context = new MSTestContext();
			_context.TestName = "Unknown";
			_context.FullyQualifiedTestClassName = "Unknown";
			// The outcome is parsed by name from the framework's own enum type, and Enum.Parse
			// throws if that type has no Unknown member.
			_context.CurrentTestOutcome = Enum.Parse(UnitTestOutcomeType, "Unknown");
			createCancellationToken();
			// The proxy is created only after the context is fully populated, so tests never see a
			// half-built context.
			_proxy = _dynamicProxy.CreateProxyInstance(_context);
		}

		public IDEVersion IdeVersion { get; private set; }

		private void ensureDirectoryExists(string directoryPath)
		{
			if (!Directory.Exists(directoryPath))
				Directory.CreateDirectory(directoryPath);
		}

		public string TestRuntimeDirectory { get; private set; }

		public string TestDeploymentDirectory { get; private set; }
	}
}
