/*
 * Connects NUnit 3 to the test runtime by passing discovery and execution to one shared
 * NUnit3FrameworkInteractor. The interactor and the environment config are static. Whichever call
 * runs first, initialisation or discovery, creates the interactor, and every later call reuses it.
 * RunTests depends on InitialiseFrameworkRuntimeEnvironment having already stored the config and
 * default timeout.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;
using nCrunch.Common.IO;
using nCrunch.Common.Ipc;
using nCrunch.TestExecution.Reflection.Clr;
using nCrunch.TestRuntime.DotNetCore;

namespace nCrunch.Module.NUnit3.Integration
{
	/// <summary>
	/// This class is loaded into the nCrunch test runtime
	/// </summary>
	public class NUnit3FrameworkRuntimeEnvironment : ITestFrameworkRuntimeEnvironment, ITestFrameworkDiscoverer
	{
		private int _defaultTimeout;
		private static NUnit3FrameworkInteractor _interactor;
		private static TestEnvironmentConfig _environmentConfig;

		public void InitialiseFrameworkRuntimeEnvironment(TestEnvironmentConfig testEnvironmentConfig, DynamicProxy[] dynamicProxies)
		{
			_defaultTimeout = testEnvironmentConfig.DefaultTimeout;
			_environmentConfig = testEnvironmentConfig;
			// Only the first call builds the interactor. Later calls keep the existing one, even
			// when they pass another config or other proxies.
			if (_interactor == null)
				_interactor = new NUnit3FrameworkInteractor(testEnvironmentConfig, dynamicProxies);
		}

		public FrameworkTestSearchResult FindFrameworkTestsInAssembly(ReflectedAssembly assembly, FilePath assemblyFilePath, IList<FilePath> referencedAssemblyFilePaths, IList<FilePath> originalReferencedAssemblyFilePaths, ComponentUniqueName testComponentUniqueName, PlatformType platformType, DynamicProxy[] dynamicProxies)
		{
			// Only CLR-reflected assemblies can be explored. Any other reflected assembly ends
			// discovery with a user-facing error that names the setting to change.
			if (!(assembly is ClrAssembly))
				throw new UserException("For NCrunch to work with NUnit v3 and above, you must set your '" + 
					"Framework Utilisation Type for NUnit" + "' solution-level NCrunch configuration setting to " +
					"DynamicAnalysis" + ".  NUnit v3 does not support " + "StaticAnalysis" + ".");

			// Discovery may run before initialisation, so it builds the interactor from the
			// assembly and its references when none exists yet.
			if (_interactor == null)
				_interactor = new NUnit3FrameworkInteractor(assembly, referencedAssemblyFilePaths, testComponentUniqueName, dynamicProxies);
			return _interactor.ExploreTests();
		}

		public void RunTests(TestTaskOutput output, TestExecutionMapSet testMapSet, TestExecutionParameters parameters, IIpcMessageProcessor ipcMessageProcessor)
		{
			// The config and timeout come only from InitialiseFrameworkRuntimeEnvironment. If that
			// call has not happened, the config passed here is null and the timeout is zero.
			_interactor.RunTests(_environmentConfig, output, testMapSet, parameters, _defaultTimeout, ipcMessageProcessor);
		}

		public ApartmentState GetDefaultApartmentState()
		{
			return ApartmentState.MTA;
		}
	}
}
