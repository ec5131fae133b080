/*
 * Runs inside the test host process: it prepares the process environment, discovers tests in the
 * test assembly and runs tests through test framework runtime environments.
 * InitialiseEnvironmentForFramework has to come first, since AnalyseAssembly and RunTests read the
 * static environment config and the workspace path it holds. Framework environments are cached by
 * resolved type, and runner threads by framework, in static dictionaries that keep them for as
 * long as the static state lives. Both public operations turn any exception into error text in
 * their output. They then start the tracker activity for returning results and queue a delayed
 * garbage collection before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Ipc;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Common.Serialization;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;
using nCrunch.TestRuntime.DotNetCore;

namespace nCrunch.TestExecution
{
    public class RemoteTaskRunner : IRemoteTaskRunner, IIpcEndPoint
    {
        /// <summary>
        /// Static and set by prepareEnvironment; while it is set, later initialisation calls only
        /// add dynamic proxies.
        /// </summary>
        private static TestEnvironmentConfig _environmentConfig;

        #region Special case trackers for remote ipc logging

        /// <summary>
        /// Activity names shared with the sending side: the first is stopped on entry to RunTests
        /// and AnalyseAssembly, the second is started just before they return.
        /// </summary>
        public const string SendInstructionsOverIpc = "Send instructions to host process over IPC";
        public const string ReturnResultsOverIpc = "Return results to engine over IPC";
        #endregion

        /// <summary>
        /// Keyed by proxy info; the first proxy registered for a key is kept and later duplicates
        /// are ignored.
        /// </summary>
        private readonly IDictionary<DynamicProxyInfo, DynamicProxy> _dynamicProxies = new Dictionary<DynamicProxyInfo, DynamicProxy>();
        private static readonly Dictionary<Type, ITestFrameworkRuntimeEnvironment> _testFrameworkExecutors = new Dictionary<Type, ITestFrameworkRuntimeEnvironment>();
        private static readonly Dictionary<ITestFrameworkRuntimeEnvironment, TestRunnerThread> _testRunnerThreadsByFramework = new Dictionary<ITestFrameworkRuntimeEnvironment, TestRunnerThread>();

        private ReferenceResolutionVerifier _referenceResolutionVerifier;

        public RemoteTaskRunner()
        {
            
        }

        public virtual IIpcMessageProcessor IpcMessageProcessor { get; set; }

        public virtual void InitialiseEnvironmentForFramework(TestEnvironmentConfig environmentConfig, List<DynamicProxy> dynamicProxies)
        {
            // Only the first call prepares the environment; the config passed in later calls is
            // not used.
            if (_environmentConfig == null)
            {
                prepareEnvironment(environmentConfig);
            }

            foreach (var dynamicProxy in dynamicProxies)
            {
                if (!_dynamicProxies.ContainsKey(dynamicProxy.Info))
                    _dynamicProxies.Add(dynamicProxy.Info, dynamicProxy);
            }
        }

        private void prepareEnvironment(TestEnvironmentConfig environmentConfig)
        {
            _environmentConfig = environmentConfig;

            if (!Logger.IsInitialised)
            {
                Logger.Initialise(new SharedMemoryLogBuffer(0));
            }

            LoggingHelper.ContextualVerbosity = environmentConfig.LogVerbosity;

            var logger = new TestErrorLogger();
            ServiceLocator.Instance.AddInstance<ITestErrorLogger>(logger);

            environmentConfig.RuntimeWorkspacePath.EnsureExists();

            Console.WriteLine("Task runner environment initialised");

            Logger.LogLine("Loading assembly into task environment: " + environmentConfig.TestAssemblyFilePath);

            // The test assembly is loaded before the resolver is given the referenced assemblies
            // and framework directories below.
            ExecutionPlatform.LoadAssembly(environmentConfig.TestAssemblyFilePath);

            _referenceResolutionVerifier = new ReferenceResolutionVerifier(_environmentConfig);

            // Registers every explicitly referenced assembly with the resolver and loads those the
            // preload settings allow.
            prepareReferencedAssemblies(environmentConfig.PreLoadAssemblies, environmentConfig.AssembliesExcludedFromPreloading);
            // Directories of the framework assemblies, each added once to the resolver's search
            // paths.
            var testFrameworkSearchPaths = environmentConfig.TestFrameworkAssemblies.Select(a => a.Directory).Distinct();

            foreach (var directory in testFrameworkSearchPaths)
            {
                CustomAssemblyResolver.AddKnownAssemblyDirectory(directory);
            }

            // Instrumented code calls the classic test runtime: out of the GAC, it lies beside this assembly.
            CustomAssemblyResolver.AddKnownAssemblyFilePath(typeof(RemoteTaskRunner).Assembly.GetLocationOnDisk(true).Directory.GetFile("nCrunch.TestRuntime.dll"));
            
            Environment.SetEnvironmentVariable("NCrunch.OriginalSolutionPath", environmentConfig.OriginalSolutionFilePath.AbsolutePath);
            Environment.SetEnvironmentVariable("NCrunch.OriginalProjectPath", environmentConfig.OriginalProjectFilePath.AbsolutePath);
            Environment.SetEnvironmentVariable("NCrunch.ImplicitlyReferencedAssemblyLocations", environmentConfig.ImplicitlyReferencedAssembliesInDomain.JoinAsStrings(";"));

            var allAssemblyLocations = environmentConfig.AssembliesInDomain.ToList();
            allAssemblyLocations.AddRange(environmentConfig.TestFrameworkAssemblies);
            allAssemblyLocations.Add(environmentConfig.TestAssemblyFilePath);

            // Assemblies in the domain, framework assemblies and the test assembly, with
            // duplicates removed, joined with ';' and written as UTF-8 to the storage file.
            var referencedAssembliesString = allAssemblyLocations.Distinct().JoinAsStrings(";");
            environmentConfig.ReferencedAssembliesStoragePath.WriteContent(referencedAssembliesString, Encoding.UTF8);

            // The variable holds "file:" plus the storage path rather than the list itself.
            Environment.SetEnvironmentVariable("NCrunch.AllAssemblyLocations", "file:" + environmentConfig.ReferencedAssembliesStoragePath);
        }

        private void prepareReferencedAssemblies(bool preLoadAssemblies, FileSpec[] assembliesExcludedFromPreloading)
        {
            foreach (var assemblyFilePath in _environmentConfig.ExplicitlyReferencedAssembliesInDomain)
            {
                CustomAssemblyResolver.AddKnownAssemblyFilePath(assemblyFilePath);

                // Registration with the resolver happens even for assemblies that are then
                // skipped, either because preloading is off or because they match the exclusion
                // list.
                if (!preLoadAssemblies || assembliesExcludedFromPreloading.Any(a => a.IsMatching(assemblyFilePath)))
                    continue;

                try
                {
                    // Loaded by an assembly name built from the file name; a failure is logged as
                    // a warning and the loop moves on to the next assembly.
                    NCrunchAssembly.Load(new System.Reflection.AssemblyName(assemblyFilePath.GetFileName()));
                }
                catch (Exception e)
                {
                    Logger.LogLine("Warning: An exception occurred while trying to load the assembly {0} into the test application domain: {1}", assemblyFilePath, e);
                }
            }
        }

        public virtual TestTaskOutput RunTests(TestFrameworkRuntimeEnvironmentReference executorReference, TestExecutionParameters parameters)
        {
            // Applies the CPU cores allowed for this run to the current process before any test
            // work.
            CpuAffinityController.Instance.SetCurrentSatelliteProcessCpuAffinity(parameters.AllowedCpuCoreIds);

            // Closes the activity started for sending these instructions and makes the passed
            // tracker current for this run.
            parameters.PerfTracker.StopTrackingActivity(SendInstructionsOverIpc);
            PerfTracker.Current = parameters.PerfTracker;
            LoggingHelper.ForceLogIdForEntireProcess(parameters.TaskLogId);

            TestTaskOutput output = null;

            try
            {

                // Inside the try, so an unset environment config ends up as an internal error in
                // the output.
                Directory.SetCurrentDirectory(_environmentConfig.RuntimeWorkspacePath.AbsolutePath);

                Logger.LogLine("Running {0} tests using executor: {1}", parameters.TestsToRun.Count, executorReference.TypeName);

                // Both come from static caches, so a repeat run with the same executor type reuses
                // one environment and one thread.
                var testFramework = getInitialisedTestFrameworkEnvironment(executorReference, parameters);
                var testRunnerThread = getTestRunnerThread(testFramework);

                // Tests run on the framework's own runner thread, timed under this activity.
                PerfTracker.Current.TrackActivity("Run tests inside test environment", () => { output = testRunnerThread.RunTests(parameters, testFramework); });

                if (parameters.VerifyReferenceResolution)
                {
                    // Runs only after a run without exceptions; the verifier was created during
                    // environment preparation.
                    _referenceResolutionVerifier.CheckForAbnormalReferenceResolution(output);
                }
            }
            catch (Exception rex)
            {
                var exceptionText = ExceptionTextExtractor.ExtractTextFromException(rex);

                Logger.LogLine(LogVerbosity.Silent, exceptionText);

                // A fresh output keeps the caller's tracker, so timing still flows back along with
                // the error text.
                output = new TestTaskOutput(parameters.PerfTracker);
                output.InternalErrors.Add(exceptionText);
            }

            // Started just before returning and left running.
            output.PerfTracker.StartTrackingActivity(ReturnResultsOverIpc);
            enqueueGarbageCollection();
            return output;
        }

        private TestRunnerThread getTestRunnerThread(ITestFrameworkRuntimeEnvironment framework)
        {
            // One runner thread per framework environment, created on first use with the
            // framework's default apartment state and the IpcMessageProcessor current at that
            // moment.
            var result = _testRunnerThreadsByFramework.TryGet(framework);

            if (result == null)
            {
                result = new TestRunnerThread(framework.GetDefaultApartmentState(), IpcMessageProcessor, _environmentConfig.RdiSnapshotStoragePath);
                _testRunnerThreadsByFramework[framework] = result;
            }

            return result;
        }

        public virtual AnalysisOutput AnalyseAssembly(DescribedTestFrameworkDiscoverer[] applicableFrameworks, ComponentUniqueName testComponentUniqueName, PerfTracker perfTracker, TaskLogId taskLogId, int[] allowedCpuCores)
        {
            CpuAffinityController.Instance.SetCurrentSatelliteProcessCpuAffinity(allowedCpuCores);
            // Unlike in RunTests, the tracker is made current before the send activity is stopped,
            // and it is cleared again before returning.
            PerfTracker.Current = perfTracker;
            PerfTracker.Current.StopTrackingActivity(SendInstructionsOverIpc);
            LoggingHelper.TaskLogId = taskLogId;

            AnalysisOutput result;

            try
            {
                Directory.SetCurrentDirectory(_environmentConfig.RuntimeWorkspacePath.AbsolutePath);

                var nCrunchTestFinder = new TestFinder();

                // Loads the test assembly again through the execution platform and wraps it for
                // the finder.
                var dotNetTestAssembly = new ClrAssembly(ExecutionPlatform.LoadAssembly(_environmentConfig.TestAssemblyFilePath));

                // Discovery is given every dynamic proxy, not only those of one framework, and
                // targets .NET Core.
                var finderResults = nCrunchTestFinder.FindTestsForFrameworks(
                    dotNetTestAssembly,
                    _environmentConfig.TestAssemblyFilePath,
                    _environmentConfig.AssembliesInDomain,
                    _environmentConfig.OriginalReferencedAssemblies,
                    applicableFrameworks,
                    testComponentUniqueName,
                    PlatformType.DotNetCore,
                    _dynamicProxies.Values.ToArray());

                result = new AnalysisOutput(finderResults.DiscoveredTests);

                finderResults.WarningsWithHintText.Do(result.AddWarningWithHintText);
                finderResults.RemovedWarnings.Do(r => result.RemovedWarnings.Add(r));
            }
            catch (Exception e)
            {
                var errorText = ExceptionTextExtractor.ExtractTextFromException(e);
                Logger.LogLine(errorText);
                // On failure the output carries only the error text.
                result = new AnalysisOutput(errorText);
            }

            result.PerfTracker = PerfTracker.Current;
            result.PerfTracker.StartTrackingActivity(ReturnResultsOverIpc);
            // Cleared so that no tracker stays current after analysis.
            PerfTracker.Current = null;
            enqueueGarbageCollection();

            return result;
        }

        private static void enqueueGarbageCollection()
        {
            // Runs about 150 ms later on a pool thread, so the caller returns without waiting for
            // the collection.
            ThreadPool.QueueUserWorkItem(state =>
            {
                Thread.Sleep(150);
                GC.Collect();
            });
        }

        private ITestFrameworkRuntimeEnvironment getInitialisedTestFrameworkEnvironment(TestFrameworkRuntimeEnvironmentReference executorReference, TestExecutionParameters parameters)
        {
            // On a cache miss the environment is resolved, initialised and stored, all timed as
            // one activity.
            if (!_testFrameworkExecutors.TryGetValue(executorReference.ResolvedType, out var framework))
            {
                PerfTracker.Current.TrackActivity("Initialise test framework in preparation for execution", () =>
                {
                    framework = executorReference.Resolve();
                    // Only proxies whose framework name matches this run's framework are passed
                    // in, and only on the first run for that type.
                    framework.InitialiseFrameworkRuntimeEnvironment(_environmentConfig, _dynamicProxies.Values.Where(p => p.Info.TestFrameworkName == parameters.TestFrameworkDescription.FrameworkName).ToArray());
                    // Stored after initialisation, so if initialisation throws nothing is cached
                    // and a later run tries again.
                    _testFrameworkExecutors.Add(executorReference.ResolvedType, framework);
                });
            }

            return framework;
        }
    }
}
