/*
 * Starts an external test host process for one built component, then sends it test-run and
 * analysis requests over IPC. LoadTestRunnerProcessForProjectReturningProcessId has to run first.
 * It stores the component, its dependencies and its frameworks in fields and resolves references.
 * It then builds process load parameters, asks the process manager for a process, and initialises
 * each framework's environment inside that process, adding runtime data inspection (RDI)
 * configuration when an instrumented, RDI-enabled dependency is present. RunTests and
 * AnalyseAssembly reuse the stored remote task runner and process and log the host's output text
 * and errors, while Kill and ReturnTestRunnerProcessToPool end or release the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using nCrunch.Common;
using nCrunch.Compiler.PlatformTypes;
using nCrunch.TestExecution.PlatformTypes;
using nCrunch.TestExecution.Reflection;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Core.Grid;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.RuntimeDataInspection.Storage;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;
using DynamicProxy = nCrunch.TestExecution.Reflection.DynamicProxy;
using IRemoteTaskRunner = nCrunch.TestExecution.IRemoteTaskRunner;
using nCrunch.Common.Containers;
using nCrunch.Compiler;
using nCrunch.Compiler.InlineDirectives;
using nCrunch.Compiler.Workspacing;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using RdiRuntimeDataCapturerSet = nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.RdiRuntimeDataCapturerSet;
using RdiDataPoint = nCrunch.Compiler.RuntimeDataInspection.RdiDataPoint;
using RdiScope = nCrunch.Compiler.RuntimeDataInspection.RdiScope;

namespace nCrunch.Core.TestManagement
{
    public class TestRunnerProcess : ITestRunnerProcess
    {
        private readonly IErrorHandler _errorHandler;
		private SnapshotComponent _snapshotComponent;
	    private FlattenedComponentDependencies _componentsInProcess;
        private IRemoteTaskRunner _remoteTaskRunner;
        private ExternalProcess _externalProcess;
	    private TestProcessReferenceResolver _referenceResolver;
	    private TestFrameworkDescription[] _testingFrameworks;
        private IExternalProcessManager _externalProcessManager;
        /// <summary>
        /// Starts unsignalled; debuggerAttached or Kill sets it, so a RunTests call waiting for a
        /// debugger resumes when the debugger attaches or when the process is terminated.
        /// </summary>
        private readonly AutoResetEvent _debuggerAttachedEvent;
	    /// <summary>
	    /// Replaced on each RunTests call; handleOutOfBandMessage forwards to it and drops messages
	    /// while it is still null.
	    /// </summary>
	    private Action<object> _outOfBandMessageHandler;

        public TestRunnerProcess()
        {
	        _errorHandler = ServiceLocator.Get<IErrorHandler>();
            _externalProcessManager = ServiceLocator.Get<IExternalProcessManager>();
			_debuggerAttachedEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Returns null without starting anything when the component has no local build output,
        /// otherwise the physical process id; the fields assigned here are preconditions for every
        /// other public member.
        /// </summary>
        public int? LoadTestRunnerProcessForProjectReturningProcessId(
            SnapshotComponent snapshotComponent, 
            FlattenedComponentDependencies componentsInProcess, 
            TestFrameworkDescription[] testingFrameworks, 
            Guid? newProcessTag, 
            FilePath solutionFilePath,
            GridClientId client,
			CustomVariable[] customEnvironmentVariables, 
			IRdiSplitSnapshot rdiSnapshot)
        {
	        // Assigned before the build-output check, so a call that returns null still replaces
	        // the stored frameworks.
	        _testingFrameworks = testingFrameworks;

			if (snapshotComponent.LocalBuildOutput == null)
			{
				_errorHandler.LogError("Cannot load test process for snapshotComponent when it hasn't been built (" + snapshotComponent.DteName + ")");
				return null;
			}

			// Stays null unless RDI is both requested and confirmed; a null path makes
			// createProcessReturningProcessId skip all RDI configuration.
			DirectoryPath rdiSnapshotStoragePath = null;
            if (rdiSnapshot != null)
            {
                // Eliminate the possibility that a process will create garbage RDI data even if the user forgot to enable
                // RDI mode. RDI must be 100% confirmed to be enabled on at least one of the build components we expect to be 
                // loaded.
                bool isRdiGenuinelyRequired = componentsInProcess.AllDependencies.Any(c => c.Settings.Get(ServiceLocator.Get<CoreSettings>().EnableRdi) && c.LocalBuildOutput.InstrumentationOutput != null);
                if (isRdiGenuinelyRequired)
                {
                    // Requested only after the check passes, so no snapshot path is asked for when
                    // no dependency is instrumented with RDI enabled.
                    rdiSnapshotStoragePath = rdiSnapshot.GetNextSnapshotPath();
                }
            }

            // Runs before the component is stored, so a platform that fails this check leaves the
            // previous fields untouched.
            snapshotComponent.PlatformType.CheckPlatformBeforeBuildingRuntimeEnvironment();

			_snapshotComponent = snapshotComponent;
	        _componentsInProcess = componentsInProcess;

	        // The resolver must exist before process creation, because both the load parameters
	        // and the environment config read its reference lists.
	        PerfTracker.Current.TrackActivity("Map required assembly references for test host process", () => _referenceResolver = new TestProcessReferenceResolver(_snapshotComponent, _componentsInProcess));

	        int? processId = null;
	        // The lambda assigns processId, so the value returned is whatever
	        // createProcessReturningProcessId produced inside the tracked activity.
	        PerfTracker.Current.TrackActivity("Establish test host process", () => processId = createProcessReturningProcessId(newProcessTag, solutionFilePath, client, customEnvironmentVariables, rdiSnapshotStoragePath));
	        return processId;
        }

	    /// <summary>
	    /// Order matters. Parameters are built first, then adjusted by each framework and the event
	    /// hook. The process is loaded next, and only then can the environment config read its
	    /// storage file and the runner be reached over IPC for per-framework initialisation.
	    /// </summary>
	    private int createProcessReturningProcessId(Guid? newProcessTag, FilePath solutionFilePath, GridClientId client, CustomVariable[] customEnvironmentVariables, DirectoryPath rdiSnapshotStoragePath)
	    {
		    FilePath configFilePath = _snapshotComponent.LocalBuildOutput.ConfigFilePath;
			Workspace buildWorkspace = _snapshotComponent.LocalBuildOutput.Workspace;
		    // When several frameworks return a custom working directory, the last non-null one
		    // wins; e.g. A returns X and B returns null, so X is kept, but if B returned Y, Y
		    // would be used.
		    DirectoryPath assignedRuntimeWorkspacePath = null;
	        ProcessLoadParameters parameters = createProcessLoadParameters(newProcessTag, customEnvironmentVariables, configFilePath);

			// Keyed by framework name, so two descriptions with the same name overwrite each other
			// and cause only one initialisation call.
			var dynamicProxiesByFrameworkName = new Dictionary<string, List<DynamicProxy>>();
	        List<FileSpec> assembliesExcludedFromAbnormalReferenceResolution = new List<FileSpec>();
		    List<FileSpec> assembliesExcludedFromPreloading = new List<FileSpec>();

			foreach (var testingFramework in _testingFrameworks)
		    {
			    if (testingFramework.AssembliesExcludedFromAbnormalReferenceResolutionChecking != null)
				    assembliesExcludedFromAbnormalReferenceResolution.AddRange(testingFramework.AssembliesExcludedFromAbnormalReferenceResolutionChecking);
				if (testingFramework.AssembliesExcludedFromPreloading != null)
					assembliesExcludedFromPreloading.AddRange(testingFramework.AssembliesExcludedFromPreloading);

				// The framework type is instantiated here through its parameterless constructor,
				// only to ask about proxies, the cleanup directory and the working directory.
				ITestFramework testFramework = (ITestFramework)Activator.CreateInstance(testingFramework.FrameworkType.ResolvedType);
				DynamicProxyInfo[] dynamicProxyInfos = testFramework.GetDynamicProxiesRequired(_snapshotComponent.PlatformType, _referenceResolver.ExplicitReferences);
				// Kept as the empty list when the framework reports no proxy infos, so the
				// framework still gets an entry and an initialisation call.
				List<DynamicProxy> dynamicProxies = Empty<DynamicProxy>.List;
			    if (dynamicProxyInfos.Length > 0)
			    {
				    PerfTracker.Current.TrackActivity("Create dynamic proxies for test environment", () =>
				    {
							// Proxies whose assembly file is null are dropped from what gets sent
							// to the host.
							dynamicProxies = dynamicProxyInfos.Select(DynamicProxyCache.GetDynamicProxy).Where(p => p.ProxyAssemblyFile != null).ToList();
						});
			    }

				dynamicProxiesByFrameworkName[testingFramework.FrameworkName] = dynamicProxies;

				// Falls back to the project base directory when the workspace has no solution
				// directory.
				DirectoryPath dirToCleanUp = testFramework.GetDirectoryToCleanUpOnTermination(_snapshotComponent.PlatformType, buildWorkspace.SolutionDirectory ?? buildWorkspace.ProjectBaseDirectory);
			    if (dirToCleanUp != null)
					parameters.WithDirectoryToCleanUpOnTermination(dirToCleanUp);

			    // Receives the cleanup directory, which may be null, as the base from which the
			    // framework chooses a working directory.
			    DirectoryPath directoryToUseAsRuntimeWorkspace = testFramework.GetCustomWorkingDirectory(_snapshotComponent.PlatformType, dirToCleanUp);
			    if (directoryToUseAsRuntimeWorkspace != null)
				    assignedRuntimeWorkspacePath = directoryToUseAsRuntimeWorkspace;
		    }

            // Lets subscribers adjust the parameters after the frameworks have done so but before
            // the process is loaded; with no subscriber nothing happens.
            _snapshotComponent.CoreEvents.OnPrepareRuntimeEnvironmentProcessLoadParameters?.Invoke(_snapshotComponent, _componentsInProcess, parameters);

            // Created before the host loads, so the host can use it as its working directory.
            if (assignedRuntimeWorkspacePath != null)
				assignedRuntimeWorkspacePath.EnsureExists();

            // Everything below reads _externalProcess, so this load must finish first.
            PerfTracker.Current.TrackActivity("Load test host process", () => _externalProcess = _externalProcessManager.LoadExternalProcess(parameters, client));

		    var coreSettings = ServiceLocator.Get<CoreSettings>();

		    // RuntimeWorkspacePath falls back to the build output directory when no framework
		    // picked a custom working directory.
		    var environmentConfig = new TestEnvironmentConfig
		    {
			    AssembliesInDomain = _referenceResolver.AllReferences,
			    AssembliesExcludedFromAbnormalReferenceResolutionChecking = assembliesExcludedFromAbnormalReferenceResolution.ToArray(),
			    AssembliesExcludedFromPreloading = assembliesExcludedFromPreloading.ToArray(),
				OriginalReferencedAssemblies = _snapshotComponent.AssemblyReferences.Select(a => a.File.Path).ToArray(),
				TestFrameworkAssemblies = _snapshotComponent.LocalBuildOutput.ApplicableTestFrameworkAssemblyFilePaths,
			    ExplicitlyReferencedAssembliesInDomain = _referenceResolver.ExplicitReferences,
			    ImplicitlyReferencedAssembliesInDomain = _referenceResolver.ImplicitReferences,
			    RuntimeWorkspacePath =  assignedRuntimeWorkspacePath ?? _snapshotComponent.LocalBuildOutput.BuildOutputDirectory, 
			    SolutionDirectory = buildWorkspace.SolutionDirectory,
			    TestComponentUniqueName = _snapshotComponent.UniqueName,
			    TestAssemblyFilePath = _snapshotComponent.LocalBuildOutput.CompiledAssemblyFilePath,
			    ConfigFilePath = configFilePath,
			    DefaultTimeout = _snapshotComponent.Settings.Get(coreSettings.DefaultTestTimeout),
			    OriginalSolutionFilePath = solutionFilePath,
			    OriginalProjectFilePath = _snapshotComponent.ProjFilePath,
			    PreLoadAssemblies = _snapshotComponent.Settings.Get(coreSettings.PreloadReferencedAssemblies),
			    TaskSettings = _snapshotComponent.Settings,
			    ReferencedAssembliesStoragePath = _externalProcess.ReferencedAssembliesStorageFile,
			    LogVerbosity = LoggingHelper.ContextualVerbosity
		    };

            // Both conditions must hold: a snapshot path was obtained, and at least one dependency
            // has RDI enabled together with instrumentation output.
            if (rdiSnapshotStoragePath != null)
            {
                bool rdiGenuinelyInstrumented = _componentsInProcess.AllDependencies.Any(c => c.Settings.Get(coreSettings.EnableRdi) && c.LocalBuildOutput.InstrumentationOutput != null);
                if (rdiGenuinelyInstrumented)
                {
                    environmentConfig.RdiConfig = getRdiConfig();
                    // Set after getRdiConfig builds a fresh config, so it points the host at this
                    // snapshot's directory.
                    environmentConfig.RdiConfig.StorageStateRootPath = rdiSnapshotStoragePath.Directory.AbsolutePath;
                    environmentConfig.RdiTypeHandlingStrategyIndex = getTypeHandlingStrategyIndex();
                    environmentConfig.RdiDataCapturerSet = getRdiDataCapturers();
                    environmentConfig.RdiSnapshotStoragePath = rdiSnapshotStoragePath;
                }
            }
            
            // A direct cast, so an IPC target that does not implement IRemoteTaskRunner throws
            // InvalidCastException here.
            _remoteTaskRunner = (IRemoteTaskRunner)_externalProcess.IpcTarget;
	        // Attached before initialisation, so messages sent during initialisation reach
	        // handleOutOfBandMessage; they are dropped unless an earlier RunTests left a handler
	        // stored.
	        _externalProcess.OutOfBandMessageHandler = handleOutOfBandMessage;

			PerfTracker.Current.TrackActivity("Initialise environment inside test host process", () =>
			{
				// One initialisation call per framework name, each with the shared config and that
				// framework's own proxies.
				foreach(KeyValuePair<string, List<DynamicProxy>> proxyByTestFrameworkName in dynamicProxiesByFrameworkName)
					_remoteTaskRunner.InitialiseEnvironmentForFramework(environmentConfig, proxyByTestFrameworkName.Value);
			});

			return _externalProcess.PhysicalProcessId;
	    }

        /// <summary>
        /// Precondition: InstrumentationOutput and RdiStructure are non-null, which getRdiConfig
        /// checks before calling. Values are stored per element under the component's mapping id,
        /// keyed by scope or data point transient id. For EnableRdi only BoolSettingValue.True
        /// becomes true and every other value becomes false.
        /// </summary>
        private void applySettingsFromInlineDirectives(SnapshotComponent component, RdiRuntimeConfig rdiConfig)
        {
            foreach (var setting in component.LocalBuildOutput.InstrumentationOutput.RdiStructure.EnableRdiSettingsByScopeTransientId)
            {
                rdiConfig.EnableRdi.SetValueForInlineElement(component.MappingId, setting.Key, setting.Value == BoolSettingValue.True);
            }
            
            foreach (var setting in component.LocalBuildOutput.InstrumentationOutput.RdiStructure.MethodDataLimitSettingsByScopeTransientId)
            {
                rdiConfig.ScopeDataLimit.SetValueForInlineElement(component.MappingId, setting.Key, setting.Value);
            }

            foreach (var setting in component.LocalBuildOutput.InstrumentationOutput.RdiStructure.StringLengthLimitSettingsByDataPointTransientId)
            {
                rdiConfig.StringLengthLimit.SetValueForInlineElement(component.MappingId, setting.Key, setting.Value);
            }
        }

        /// <summary>
        /// Sized to the handler count and built only from the tested component's registrations;
        /// each registration maps a CIL type id to the absolute path of the capturer assembly and
        /// the capturer's type name.
        /// </summary>
        private RdiRuntimeDataCapturerSet getRdiDataCapturers()
        {
            var captureSet = new RdiRuntimeDataCapturerSet(_snapshotComponent.LocalBuildOutput.RdiDataTypeHandlers.Length);
            foreach (var registration in _snapshotComponent.LocalBuildOutput.RdiDataTypeHandlers)
            {
                captureSet.AddDataCapturer(registration.CilTypeId, registration.DataCapturerType.AssemblyFilePath.AbsolutePath, registration.DataCapturerType.TypeName);
            }
            return captureSet;
        }

        /// <summary>
        /// Builds hierarchical settings across all dependencies. Component-wide values are set
        /// first and inline directive values second, and each data point is then mapped to the
        /// outermost scope that encloses it.
        /// </summary>
        private RdiRuntimeConfig getRdiConfig()
        {
            var settings = ServiceLocator.Get<CoreSettings>();
            var rdiConfig = new RdiRuntimeConfig();

            // The largest mapping id sizes every hierarchical setting; e.g. with dependency ids 1,
            // 3 and 7 they are built with 7.
            var maxComponentMappingId = _componentsInProcess.AllDependencies.Max(c => c.MappingId);
            rdiConfig.RdiLogFileSize = _snapshotComponent.Settings.Get(settings.DataStorageFileSize);
            rdiConfig.RdiCacheSize = _snapshotComponent.Settings.Get(settings.RdiCacheSize);
            rdiConfig.ScopeDataLimit = new RdiHierachicalSetting<uint>(maxComponentMappingId);
            rdiConfig.StringLengthLimit = new RdiHierachicalSetting<uint>(maxComponentMappingId);
            rdiConfig.EnableRdi = new RdiHierachicalSetting<bool?>(maxComponentMappingId);
            rdiConfig.ElementCounts = getRdiElementCounts();
            // The element counts are computed first because the transient id map is sized from
            // them.
            rdiConfig.ScopeTransientIdMap = new RdiScopeTransientIdMap(rdiConfig.ElementCounts);
            rdiConfig.RestrictToString = _snapshotComponent.RestrictToString;

            foreach (var component in _componentsInProcess.AllDependencies)
            {
                rdiConfig.ScopeDataLimit.SetValueForComponent(component.MappingId, component.Settings.Get(settings.MethodDataLimit));
                rdiConfig.StringLengthLimit.SetValueForComponent(component.MappingId, component.Settings.Get(settings.StringLengthLimit));
                rdiConfig.EnableRdi.SetValueForComponent(component.MappingId, component.Settings.Get(settings.EnableRdi));

                // Components without instrumentation or without an RDI structure get only the
                // component-wide values and no data point mapping.
                if (component.LocalBuildOutput.InstrumentationOutput != null && component.LocalBuildOutput.InstrumentationOutput.RdiStructure != null)
                {
                    applySettingsFromInlineDirectives(component, rdiConfig);

                    var dataPoints = component.LocalBuildOutput.InstrumentationOutput.RdiStructure.DataPoints.GetAllElements();
                    foreach (RdiDataPoint dataPoint in dataPoints)
                    {
                        uint outerScopeTransientId = dataPoint.ScopeTransientId;
                        uint currentScopeTransientId = dataPoint.ScopeTransientId;
                        // Walks up from the data point's scope through ParentScopeTransientId
                        // until a scope with parent 0 is reached, 0 meaning no parent. E.g. point
                        // in scope 12, whose parent is 5, whose parent is 0: outer moves from 12
                        // to 5, then the loop breaks, so 5 is stored. A point directly in a
                        // top-level scope stores its own scope.
                        while (true)
                        {
                            RdiScope currentScope = component.LocalBuildOutput.InstrumentationOutput.RdiStructure.StartingScopes.GetElementByTransientId(currentScopeTransientId);
                            
                            if (currentScope.ParentScopeTransientId == 0)
                                break;
                            
                            outerScopeTransientId = currentScope.ParentScopeTransientId;
                            currentScopeTransientId = currentScope.ParentScopeTransientId;
                        }
                        
                        // Recorded per component mapping id and data point transient id, for
                        // lookup inside the host.
                        rdiConfig.ScopeTransientIdMap.SetOuterScopeTransientIdForDataPoint(component.MappingId, dataPoint.TransientId, outerScopeTransientId);
                    }
                }
            }
            
            return rdiConfig;
        }

        /// <summary>
        /// Merges the strategy indexes of every dependency that has an RDI structure; dependencies
        /// without one contribute nothing.
        /// </summary>
        private RdiTypeHandlingStrategyIndex getTypeHandlingStrategyIndex()
        {
            var strategyIndicies = new List<RdiTypeHandlingStrategyIndex>(_componentsInProcess.AllDependencies.Count);
            foreach (var component in _componentsInProcess.AllDependencies)
            {
                if (component.LocalBuildOutput.InstrumentationOutput != null && component.LocalBuildOutput.InstrumentationOutput.RdiStructure != null)
                    strategyIndicies.Add(component.LocalBuildOutput.InstrumentationOutput.RdiTypeHandlingStrategies);   
            }
            return RdiTypeHandlingStrategyIndex.MergeIndexes(strategyIndicies.ToArray());
        }
        
        private ComponentElementCounts getRdiElementCounts()
        {
            // Only dependencies whose RDI structure has at least one starting scope get an entry.
            // Dictionary.Add throws if two dependencies share a mapping id.
            var elementCounts = new Dictionary<int, RdiComponentElementCount>(_componentsInProcess.AllDependencies.Count);
            foreach (var component in _componentsInProcess.AllDependencies)
            {
                var structure = component.LocalBuildOutput.InstrumentationOutput?.RdiStructure;
                if (structure != null && structure.StartingScopes.Count > 0)
                {
                    var elementCount = new RdiComponentElementCount
                    {
                        ComponentMappingId = component.MappingId,
                        ScopeCount = component.LocalBuildOutput.InstrumentationOutput.RdiStructure.StartingScopes.Count,
                        DataPointCount = component.LocalBuildOutput.InstrumentationOutput.RdiStructure.DataPoints.Count,
                        CoverageMarkerCount = component.LocalBuildOutput.SourceLineMap.CountOfAllLines
                    };
                    elementCounts.Add(component.MappingId, elementCount);
                }
                
            }
            return new ComponentElementCounts(elementCounts);
        }

        /// <summary>
        /// Forwarding through this method lets each RunTests call replace the target without
        /// re-registering on the external process.
        /// </summary>
        private void handleOutOfBandMessage(object message)
	    {
		    if (_outOfBandMessageHandler != null)
				_outOfBandMessageHandler(message);
	    }

	    private ProcessLoadParameters createProcessLoadParameters(Guid? newProcessTag, CustomVariable[] customEnvironmentVariables, FilePath configFilePath)
	    {
		    // The signature always includes the compiled assembly path; a tag adds its own text,
		    // so tagged and untagged requests for the same assembly produce different signatures.
		    var processSignature = new ProcessSignature().Include(_snapshotComponent.LocalBuildOutput.CompiledAssemblyFilePath);
			FilePath proxyProcessPath = _snapshotComponent.ProxyProcessPath;

		    if (newProcessTag != null)
			    processSignature.Include("New process - " + newProcessTag);

		    ProcessLoadParameters processLoadParameters =
			    new ProcessLoadParameters(typeof (RemoteTaskRunner))
				    .WithAppDomainBaseDirectory(_snapshotComponent.LocalBuildOutput.BuildOutputDirectory)
				    .WithConfigFilePath(configFilePath)
				    .WithSignature(processSignature)
				    .WithProcessPoolType(ProcessPoolType.Test)
					.WithLockOnWorkspaces(_componentsInProcess.AllDependencies.Select(c => c.LocalBuildOutput.Workspace).ToArray())
					.WithProxyProcessFilePath(proxyProcessPath)
					.WithProcessorArchitecture(_snapshotComponent.GetProcessorArchitectureForTestProcess())
					.WithKnownAssemblyFilePaths(_referenceResolver.AllReferences)
					.WithMemoryLimit((long)ServiceLocator.Get<CoreSettings>().TestProcessMemoryLimit.Get())
					.WithExeHostTitle("Test");

		    // Only tagged requests get a self-terminating process.
		    if (newProcessTag != null)
			    processLoadParameters.WithSelfTerminateOnComplete();

		    // The array must be non-null; an empty array adds no variables.
		    foreach(CustomVariable variable in customEnvironmentVariables)
				processLoadParameters.WithEnvironmentVariable(variable.VariableName, variable.Value);

		    // The platform adjusts the parameters last, after every other setting above has been
		    // applied.
		    _snapshotComponent.PlatformType.PrepareRuntimeEnvironmentProcessLoadParameters(_snapshotComponent, processLoadParameters);

		    return processLoadParameters;
	    }

        public void ReturnTestRunnerProcessToPool()
        {
			// Hands the process back to the test pool; the fields stay set, so this instance still
			// refers to the same process afterwards.
			ServiceLocator.Get<IExternalProcessManager>().StopUsingProcess(_externalProcess, ProcessPoolType.Test);
        }

	    /// <summary>
	    /// Does nothing before a process is loaded. Setting the event after termination releases a
	    /// RunTests call still blocked waiting for a debugger.
	    /// </summary>
	    public void Kill()
	    {
			if (_externalProcess == null)
				return;

			_externalProcess.Terminate();
			_debuggerAttachedEvent.Set();
	    }

		private void debuggerAttached(DebuggerAttachCompletedEvent e)
		{
			// Unsubscribes itself, so each subscription handles one attach event for this process
			// id.
			EventRouter.UnsubscribeFrom<DebuggerAttachCompletedEvent>(debuggerAttached, _externalProcess.IdentifiedProcess.Id);
			_debuggerAttachedEvent.Set();
		}

		/// <summary>
		/// Requires a loaded process with exactly one framework. When the debugger is used, it
		/// blocks until the debugger attaches or Kill is called, then sends the run over IPC, logs
		/// the output and returns it, which may be null.
		/// </summary>
		public TestTaskOutput RunTests(ComponentTestExecutionMap[] masterExecutionMaps, List<PendingTest> testsToRun, bool useDebugger, bool considerInconclusiveTestsAsPassing, bool isHighPriority, Action<object> outOfBandMessageHandler, uint threadCount)
        {
	        TestTaskOutput testOutput = null;

			// The identified process id is used for debugger events, while log lines below use the
			// physical process id.
			int processId = _externalProcess.IdentifiedProcess.Id;
			_outOfBandMessageHandler = outOfBandMessageHandler;
			if (useDebugger)
			{
		        PerfTracker.Current.TrackActivity("Wait for debugger to attach", () =>
		        {
					// The subscription is made before the request is published, so a fast attach
					// completion cannot be missed; WaitOne has no timeout.
					EventRouter.SubscribeTo<DebuggerAttachCompletedEvent>(debuggerAttached, EventSubscriptionThread.Background, processId);
					EventRouter.Publish(new DebuggerAttachRequestedEvent(processId, _externalProcess.ProcessLoader.DebugEngine));

					Logger.LogLine("Waiting for VS debugger to attach to process " + processId);

					_debuggerAttachedEvent.WaitOne();
				});
			}

			try
			{
				Logger.LogLine(LogVerbosity.Debug, "Calling into task runner to run {0} tests: \r\n      {1}", testsToRun.Count, testsToRun.JoinAsStrings(Environment.NewLine + "      "));

				var settings = ServiceLocator.Get<CoreSettings>();

				// Single throws unless exactly one framework was stored at load time.
				var frameworkDescription = _testingFrameworks.Single();
				// The framework must declare a runtime environment for the component's platform
				// type; otherwise the exception above is thrown before any IPC call.
				var runtimeEnvironmentReference = frameworkDescription.RuntimeEnvironments.FirstOrDefault(e => e.SupportedPlatformType == _snapshotComponent.PlatformType.PlatformType);
				if (runtimeEnvironmentReference == null)
					throw new Exception("Cannot run tests for '" + _snapshotComponent.DteName + "' using test framework '" + frameworkDescription.FrameworkName + "' because this test framework does not support platform: " + _snapshotComponent.PlatformType.PlatformType);

				bool shouldAlignTestFrameworkMetadata = frameworkDescription.AlignTestFrameworkMetadataWithLocalEnvironment;
				if (shouldAlignTestFrameworkMetadata)
					alignFrameworkMetadata(testsToRun);

				// A fresh PerfTracker is created per call; the host's timings come back on the
				// output's own tracker.
				var testExecutionParameters = new TestExecutionParameters(frameworkDescription,  masterExecutionMaps, testsToRun, considerInconclusiveTestsAsPassing, true, _snapshotComponent.Settings.Get(settings.TrackFileDependencies), isHighPriority, _snapshotComponent.IdeDescriptor.InferVsToolsetInEnvironment(), new PerfTracker(), LoggingHelper.TaskLogId, CpuCoreAllocator.CoresAllocatedToCurrentThread);

                testExecutionParameters.PerfTracker.StartTrackingActivity("Send instructions to host process over IPC");
				if (CpuCoreAllocator.CoresAllocatedToCurrentThread != null)
					Logger.LogLine("Test process " + _externalProcess.PhysicalProcessId + " is using cores " + CpuCoreAllocator.CoresAllocatedToCurrentThread.JoinAsStrings(","));

				testOutput = _remoteTaskRunner.RunTests(runtimeEnvironmentReference, testExecutionParameters);

				if (testOutput != null)
				    ErrorHandler.DoWithErrorHandling(() => testOutput.PerfTracker.StopTrackingActivity("Return results to engine over IPC", false));
			}
			finally
			{
				// Runs even when the run throws, so a debugger attached for this call is always
				// asked to detach.
				if (useDebugger)
					EventRouter.Publish(new DebuggerDetachRequestedEvent(processId));
			}
			// Reached only when the run did not throw.
			LogResultsFromOutput(testOutput);
			return testOutput;
		}

		private void alignFrameworkMetadata(List<PendingTest> testsToRun)
		{
			// ToDictionary throws if two requested tests share a name. Requested tests missing
			// from local discovery keep their current metadata.
			var testsByName = testsToRun.ToDictionary(t => t.TestName);
			foreach (var currentTest in _snapshotComponent.LocalAnalysisOutput.DiscoveredTests)
			{
				PendingTest testToRun = testsByName.TryGet(currentTest.TestName);
				if (testToRun != null)
					testToRun.FrameworkMetadata = currentTest.DiscoveryData.FrameworkMetadata;
			}
		}

		public void LogResultsFromOutput(TestTaskOutput testOutput)
		{
			if (testOutput != null)
			{
				if (testOutput.OutputText != null)
				{
					// Each line is prefixed with the process id, and the text is then cleared so
					// the same output is not logged twice.
					testOutput.OutputText.SplitWithLowAllocation('\n').Do(line => Logger.LogBareLine("Process " + _externalProcess.PhysicalProcessId + ": " + line));
					testOutput.OutputText = null;
				}

				if (testOutput != null)
				{
					var errorLogger = ServiceLocator.Get<IErrorHandler>();
					testOutput.InternalErrors.Do(x => errorLogger.LogError(x));
				}
			}
		}

		/// <summary>
		/// Requires a loaded process. Discoverers are resolved first, so a platform mismatch throws
		/// before any IPC call.
		/// </summary>
		public AnalysisOutput AnalyseAssembly(TestFrameworkDescription[] applicableFrameworks, ComponentUniqueName testComponentUniqueName)
		{
			var discoverers = getDescribedTestFrameworkDiscoverers(applicableFrameworks);

			Logger.LogLine(LogVerbosity.Debug, "Calling into task runner to analyse target assembly: " + _snapshotComponent.LocalBuildOutput.CompiledAssemblyFilePath);

            var perfTracker = new PerfTracker();
            perfTracker.StartTrackingActivity("Send instructions to host process over IPC");
			var analysisOutput = _remoteTaskRunner.AnalyseAssembly(discoverers, testComponentUniqueName, perfTracker, LoggingHelper.TaskLogId, CpuCoreAllocator.CoresAllocatedToCurrentThread);
            analysisOutput.PerfTracker.StopTrackingActivity("Return results to engine over IPC", false);

			if (analysisOutput.OutputText != null)
			{
				analysisOutput.OutputText.SplitWithLowAllocation('\n').Do(line => Logger.LogBareLine("Process " + _externalProcess.IdentifiedProcess.Id + ": " + line));
				analysisOutput.OutputText = null;
			}

			if (analysisOutput.FailureMessage != null)
			{
				// The failure is prefixed with an SDK notice only when the project was loaded with
				// a recorded SDK version that is not installed.
				if (_snapshotComponent.LoadOutput.DotNetCoreSdkVersion != null && !_snapshotComponent.LoadOutput.DotNetCoreSdkVersion.CheckIsInstalled())
					analysisOutput.FailureMessage = "NCrunch: This project was loaded using .NET Version " + _snapshotComponent.LoadOutput.DotNetCoreSdkVersion + " but this version was not found on this machine.  If you are experiencing problems, please ensure you have the required SDKs installed\r\n\r\n" + analysisOutput.FailureMessage;

				var errorLogger = ServiceLocator.Get<IErrorHandler>();
				errorLogger.LogError(string.Format("A failure occurred while analysing the assembly {0}: {1}", _snapshotComponent, analysisOutput.FailureMessage), ErrorCategory.Analysis);
			}

			return analysisOutput;
		}

		private DescribedTestFrameworkDiscoverer[] getDescribedTestFrameworkDiscoverers(TestFrameworkDescription[] applicableFrameworks)
		{
			var discoverers = new List<DescribedTestFrameworkDiscoverer>(applicableFrameworks.Length);
			foreach (var discovererDescription in applicableFrameworks)
			{
				// The first discoverer that matches the component's platform type and uses dynamic
				// discovery is taken; any framework without such a discoverer aborts the whole
				// analysis.
				var discovererRef = discovererDescription.Discoverers.FirstOrDefault(d => d.SupportedFrameworkType == _snapshotComponent.PlatformType.PlatformType && d.DiscoveryMode == TestDiscoveryMode.Dynamic);
				if (discovererRef == null)
					throw new Exception("Component '" + _snapshotComponent.DteName + "' is compiled for framework type '" + _snapshotComponent.PlatformType.PlatformType + "' but the allocated framework '" + discovererDescription.FrameworkName + "' does not have a supported dynamic discoverer");

				discoverers.Add(new DescribedTestFrameworkDiscoverer(discovererDescription, discovererRef));
			}
		    return discoverers.ToArray();
		}
    }
}
