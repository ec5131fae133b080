/*
 * Entry point of the console tool: it prints a banner, handles help and license checks, then
 * either runs tests through ConsoleExecutor or, with license options, relaunches itself elevated
 * or stores license details. Before a run, PreinitialiseConsoleSettings registers the settings
 * containers and a SettingsEngine in ServiceLocator. InitialiseConsoleRunner depends on them when
 * it registers services, picks log listeners and output reporters by whether TEAMCITY_VERSION is
 * set, and layers settings blocks. All wiring goes through the static ServiceLocator and
 * EventRouter, so the order of these calls matters. The static _fileLogListener is set during
 * initialisation and disposed just before the process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using nCrunch.Client;
using nCrunch.Client.ComponentLoader;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.MCP;
using nCrunch.Client.Settings;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.TestHarness;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Settings;
using nCrunch.Common.Threading;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.Core.Events;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.Grid;
using nCrunch.Core.Logging;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.Threading;
using JalsaLix.Model.Client;
using JalsaLix.Model.Client.RegistrationStorageSystems;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;

namespace NCrunch.Console
{
    public static class ConsoleProgram
    {
        /// <summary>
        /// Engine log listener created by InitialiseFileLogging; it stays null in MCP circular mode
        /// or when run returns early, hence the null-conditional dispose in run.
        /// </summary>
        private static CoreFileLogListener? _fileLogListener;

        public static int Main(string[] args)
        {
            return run(args);
        }

        private static int run(string[] args)
        {
            // The version shown comes from the assembly holding ConsoleExecutionParameters; if it
            // has no version, the interpolation yields an empty string.
            System.Console.WriteLine($"""

                                     NCrunch Console Tool v{typeof(ConsoleExecutionParameters).Assembly.GetName().Version?.ToString()}
                                     Copyright © 2010-2026 Sollavia Software Ltd
                                     Usage of this tool is permitted only under the terms described in License.rtf


                                     """);

            var processIdVariableName = "NCrunch.MasterProcessId";
            // Stores this process id in the environment; child processes started later inherit the
            // variable.
            Environment.SetEnvironmentVariable(processIdVariableName, Process.GetCurrentProcess().Id.ToString());
        
            var globalConfigPath = ClientSettingsBlock.GetDefaultGlobalConfigFilePath();
            // The user manager is built before the help check so that the help path can also
            // report license status.
            var userManager = getUserManager();

            // No arguments or a help flag prints help plus the license check message and returns 0
            // whatever the license outcome; Environment.Exit is not reached on this path.
            if (args.Length == 0 || args[0] == "/?" || args[0] == "-?" || args[0] == "--help")
            {
                System.Console.WriteLine(ConsoleExecutionParameters.ParameterHelpText);
                checkLicense(userManager);
                return 0;
            }

            var exitCode = 0;
            try
            {
                // Must run before InitialiseConsoleRunner, which fetches SettingsEngine and
                // CoreSettings from ServiceLocator.
                PreinitialiseConsoleSettings();
                var executionParameters = ConsoleExecutionParameters.Parse(
                    globalConfigPath,
                    args);

                // A null SetLicenseOptions means a normal run; otherwise the pattern binds the
                // options and control goes to the license-setting branch below.
                if (executionParameters.SetLicenseOptions is not { } setLicenseOptions)
                {
                    if (TestModeDetector.IsInTestMode)
                    {
                        // Done before checkLicense so that the check sees evaluation mode.
                        userManager.ForceEvaluationModeIfAvailable();
                    }

                    if (!checkLicense(userManager))
                    {
                        // Exit code 4 marks a failed license check; it is returned directly,
                        // without Environment.Exit or disposing the log listener.
                        return 4;
                    }

                    // The CoreConsoleLogListener passed here is registered only when
                    // TEAMCITY_VERSION is unset.
                    InitialiseConsoleRunner(executionParameters, new CoreConsoleLogListener(), new ConsoleOutputWriter());

                    // Subscribed before ExecuteWithParameters so the handler is already in place
                    // when client snapshot settings are loaded during the run.
                    if (ShouldRequireCacheStoragePath(executionParameters))
                    {
                        EventRouter.SubscribeTo<ClientSnapshotSettingsLoadedEvent>(_ =>
                        {
                            var nCrunchCacheStoragePath =
                                ServiceLocator.Get<CoreSettings>().NCrunchCacheStoragePath;
                            // A cache path that is null, empty or still equal to its default value
                            // counts as unset.
                            if (nCrunchCacheStoragePath.Get().IsEmptyOrNull() ||
                                nCrunchCacheStoragePath.Get() == nCrunchCacheStoragePath.DefaultValue)
                            {
                                logErrorToConsole("""

                                                  =======================
                                                  The NCrunchCacheStoragePath must be set when using the console tool. NCrunch needs to store its cache outside of the solution directory to function properly.
                                                  =======================
                                                  
                                                  """);
                                // The disable event is also handled by ConsoleSystemEnabler, which
                                // clears its enabled flag; the work-completed event is published
                                // only after it.
                                EventRouter.Publish(new SystemDisabledEvent(false));
                                EventRouter.Publish(new EngineWorkCompletedEvent());
                            }
                        });
                    }

                    if (TestModeDetector.IsInTestMode)
                    {
                        nCrunch.VSAddIn.TestHarness.UITestHarness.EnableTestMode();
                    }
                    
                    // The ConsoleReturnResult enum value becomes the process exit code.
                    exitCode = (int) ExecuteWithParameters(executionParameters);
                    
                    if (TestModeDetector.IsInTestMode)
                    {
                        // Some tests that expect an error code will fail if the process is exited before reading the network stream of test results is completed.
                        System.Threading.Thread.Sleep(5000);
                    }
                }
                else
                {
                    // Without elevation the tool relaunches itself with the matching elevated flag
                    // plus the server URL, or the name and key, as quoted arguments, then returns
                    // 0 at once.
                    if (!setLicenseOptions.IsElevated)
                    {
                        if (setLicenseOptions.IsUsingLicenseServer)
                        {
                            selfElevateForLicenseEntry("/setLicenseServerElevated", setLicenseOptions.ServerUrl);
                        }
                        else
                        {
                            selfElevateForLicenseEntry("/setLicenseElevated", setLicenseOptions.LicenseName, setLicenseOptions.LicenseKey);
                        }

                        return exitCode;
                    }

                    // With no license data given, the entry window is shown instead of details
                    // being stored.
                    if (setLicenseOptions.NoDataAvailable)
                    {
                        userManager.ShowEntryWindow(null);
                    }
                    else
                    {
                        // The current license is checked before the new server or registration
                        // details are written.
                        userManager.CheckCurrentLicense();
                        if (setLicenseOptions.IsUsingLicenseServer)
                        {
                            userManager.SetLicenseServerDetails(null, setLicenseOptions.ServerUrl);
                        }
                        else
                        {
                            userManager.SetUserRegistrationDetails(setLicenseOptions.LicenseName, setLicenseOptions.LicenseKey);
                        }
                    }
                    return exitCode;
                }
            }
            catch (Exception e)
            {
                // Any exception from settings setup, parsing, initialisation or execution is
                // printed and mapped to ConfigurationError.
                logErrorToConsole(e.ToString());
                exitCode = (int) ConsoleReturnResult.ConfigurationError;
            }
            
            // Environment.Exit ends the process even while other foreground threads are still
            // running, so the listener is disposed first and the code after Exit does not run.
            _fileLogListener?.Dispose();

            Environment.Exit(exitCode);

            return exitCode;
        }

        /// <summary>
        /// With TEAMCITY_VERSION set, the text goes out as an escaped buildProblem service message
        /// stamped with the current time; otherwise it is printed as 'ERROR: ' plus the text, e.g.
        /// 'ERROR: boom'.
        /// </summary>
        private static void logErrorToConsole(string errorMessage)
        {
            if (isHostedUnderTeamCity())
            {
                System.Console.WriteLine(TeamCityMessage.Format($@"buildProblem description='{errorMessage.TeamCityEscape()}'", DateTimeOffset.Now));
            }
            else
            {
                System.Console.WriteLine($@"ERROR: {errorMessage}");
            }
        }

        /// <summary>
        /// Starts this assembly again through the shell with the runas verb, the same working
        /// directory and rebuilt arguments; any exception from Process.Start is swallowed, so the
        /// caller still returns 0.
        /// </summary>
        private static void selfElevateForLicenseEntry(params string[] args)
        {
            var psi = new ProcessStartInfo
            {
                UseShellExecute = true,
                WorkingDirectory = Environment.CurrentDirectory,
                FileName = typeof(ConsoleProgram).Assembly.Location,
                Arguments = rebuildArguments(args),
                Verb = "runas"
            };

            try
            {
                Process.Start(psi);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wraps each non-empty argument in double quotes and puts a space before every one after
        /// index 0; for example ("/setLicenseElevated", "a", "b") gives the three values each in
        /// quotes, separated by single spaces, and an empty middle argument is dropped.
        /// </summary>
        private static string rebuildArguments(string[] args)
        {
            var result = new System.Text.StringBuilder();
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i].IsEmptyOrNull())
                {
                    continue;
                }

                if (i > 0)
                {
                    result.Append(" ");
                }

                result.Append("\"" + args[i] + "\"");
            }

            return result.ToString();
        }

        private static UserManager getUserManager()
        {
            // Set up for machine-wide license storage over the HTTP license protocol; the same
            // instance serves help, the license check and license entry.
            var userManager = new UserManager();
            userManager.Initialise(
                IntPtr.Zero,
                "ncrunch_v2_console",
                AuthData.NCrunchAuthData,
                AuthData.ApplicableLicensesStartDate,
                StorageLevel.MachineWide,
                new HttpLicenseProtocol(),
                false);
            return userManager;
        }

        private static bool checkLicense(UserManager userManager)
        {
            // The check message is printed between blank lines whether or not the license is
            // valid.
            var userCheckResult = userManager.CheckCurrentLicense();
            System.Console.WriteLine("\r\n" + userCheckResult.Message + "\r\n");

            if (userCheckResult.IsValid)
                return true;

            // On failure the same explanation is printed, as an escaped buildProblem service
            // message when TEAMCITY_VERSION is set and as plain text otherwise, and the method
            // returns false.
            if (isHostedUnderTeamCity())
            {
                System.Console.WriteLine(TeamCityMessage.Format($@"buildProblem description='{
                """
                A valid commerical or evaluation NCrunch license must be present on this
                machine for you to use this tool.  Purchase of an additional license is not
                required for already licensed teams using this tool on a build server.  For
                more info see https://docs.example/documentation/tools_console-tool
                Please run 'NCrunch.exe /License' to specify a license.
                """.TeamCityEscape()}'", DateTimeOffset.Now));
            }
            else
            {
                System.Console.WriteLine("""
                                         A valid commerical or evaluation NCrunch license must be present on this
                                         machine for you to use this tool.  Purchase of an additional license is not
                                         required for already licensed teams using this tool on a build server.  For
                                         more info see https://docs.example/documentation/tools_console-tool
                                         Please run 'NCrunch.exe /License' to specify a license.
                                         """);
            }

            return false;
        }

        public static ConsoleReturnResult ExecuteWithParameters(ConsoleExecutionParameters parameters)
        {
            // A new ConsoleExecutor is created on each call, and its result is the run's
            // ConsoleReturnResult.
            var consoleExecutor = new ConsoleExecutor();
            return consoleExecutor.Execute(parameters);
        }

        public static void PreinitialiseConsoleSettings()
        {
            // Registers ClientSettings, CoreSettings and a SettingsEngine that holds both
            // containers; later steps fetch these same instances from ServiceLocator.
            var clientSettings = new ClientSettings();
            ServiceLocator.Instance.AddInstance(clientSettings);
            var coreSettings = new CoreSettings();
            ServiceLocator.Instance.AddInstance(coreSettings);
            var settingsEngine = new SettingsEngine();
            ServiceLocator.Instance.AddInstance(settingsEngine);
            settingsEngine.AddSettingsContainers(clientSettings, coreSettings);
        }

        public static void InitialiseConsoleRunner(ConsoleExecutionParameters parameters, ISharedMemoryLogListener logListener, IOutputWriter outputWriter, string initialisationActionQualifiedTypeName = null!)
        {
            // Custom assembly resolution is applied before any service type is registered or
            // resolved.
            CustomAssemblyResolver.ApplyCustomAssemblyResolutionLogic();

            // Registrations that pass LifeStyleType.Singleton share one instance; the others use
            // whatever lifestyle AddType gives by default.
            ServiceLocator.Instance.AddType<IConfigIOManager, ReadOnlyConfigIOManager>();
            ServiceLocator.Instance.AddType<IProcessTracker, ProcessTracker>();
            ServiceLocator.Instance.AddType<IUIMessageDispatcher, LoopingUIMessageDispatcher>();
            // RestoreNugetPackages picks automatic or disabled NuGet restore for the whole run.
            if (parameters.RestoreNugetPackages)
            {
                ServiceLocator.Instance.AddType<INugetRestoreMode, AutoNugetRestoreMode>();
            }
            else
            {
                ServiceLocator.Instance.AddType<INugetRestoreMode, DisabledNugetRestoreMode>();
            }

            ServiceLocator.Instance.AddType<IEmergencyProcessTerminator, EmergencyProcessTerminator>();
            ServiceLocator.Instance.AddType<GlobalErrorManager, GlobalErrorManager>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IRegistryWrapper, RegistryWrapper>();
            ServiceLocator.Instance.AddType<ProcessPoolSizeCalculator, ClientSideProcessPoolSizeCalculator>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IProcessPool, ProcessPool>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IExternalProcessManager, ExternalProcessManager>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IGac, Gac>();
            ServiceLocator.Instance.AddType<IErrorHandler, BugReportingErrorHandler>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<ITimerFactory, TimerFactory>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IUserManager, UserManager>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IFileExistenceChecker, FileExistenceChecker>();
            ServiceLocator.Instance.AddType<IHostedEngineFactory, HostedEngineFactory>();
            ServiceLocator.Instance.AddType<IWorkingDirectory, WorkingDirectory>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IVsInstallationFinder, VsInstallationFinder>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IWorkspaceAllocator, ClientWorkspaceAllocator>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<ISystemInfo, SystemInfo>(ServiceLocator.LifeStyleType.Singleton);

            // The shared log buffer is registered and handed to Logger before any listener
            // attaches; every listener added later, including the file listeners from
            // InitialiseFileLogging, is registered on this buffer.
            var logBuffer = new SharedMemoryLogBuffer();
            ServiceLocator.Instance.AddInstance(logBuffer);
            Logger.Initialise(logBuffer);

            TeamCityAsyncReporter? teamCityAsyncReporter = null;
            // With TEAMCITY_VERSION set, the passed logListener is never registered; a
            // TeamCityLogListener and a TeamCityAsyncReporter over outputWriter are used instead.
            if (isHostedUnderTeamCity())
            {
                teamCityAsyncReporter = new TeamCityAsyncReporter(outputWriter);
                ServiceLocator.Instance.AddInstance(teamCityAsyncReporter);
                logBuffer.RegisterListener(new TeamCityLogListener());
            }
            else
            {
                logBuffer.RegisterListener(logListener);
            }

            ServiceLocator.Instance.AddInstance<ICpuCoreAffinitiser>(new BasicCpuAffinitiser());
            ServiceLocator.Instance.AddInstance<IThreadFactory>(new ThreadFactory());
            ServiceLocator.Instance.AddInstance<IPackageServiceProvider>(new ConsolePackageServiceProvider());
            // run passes no initialisation type name, so ConsoleSystemEnabler falls back to
            // DefaultSupplementaryEngineInitialiser; a non-empty McpIpcName starts the IPC server
            // once the engine is initialised.
            ServiceLocator.Instance.AddInstance(new ConsoleSystemEnabler(initialisationActionQualifiedTypeName, parameters.McpIpcName));
            ServiceLocator.Instance.AddInstance<ICoreMessageDispatcher>(new CoreMessageDispatcher());
            ServiceLocator.Instance.AddInstance<IExpressMessageDispatcher>(new ExpressMessageDispatcher());
            ServiceLocator.Instance.AddInstance<IAssemblyResolver>(new AssemblyResolver());
            ServiceLocator.Instance.AddInstance(new nCrunch.Core.Threading.QueuedActionHandler());
            ServiceLocator.Instance.AddInstance(new nCrunch.Common.QueuedActionHandler());
            ServiceLocator.Instance.AddInstance(new EngineActionRequester());
            UserManagerAdapterHelper.InitialiseServiceLocator();
            ServiceLocator.Instance.AddInstance(new LicenseRevocationHandler());

            ServiceLocator.Instance.AddInstance<ISolution>(new Solution());
            ServiceLocator.Instance.AddInstance(new EngineHost());
            ServiceLocator.Instance.AddInstance<IEngineResetCoordinator>(new EngineResetCoordinator());

            // One performance monitor instance is shared by both dispatchers; the casts rely on
            // the concrete instances registered just above.
            var performanceTrackingMonitor = new Core.Threading.PerformanceTrackingCoreMessageMonitor();
            var coreMessageDispatcher = ((CoreMessageDispatcher)ServiceLocator.Get<ICoreMessageDispatcher>());
            coreMessageDispatcher.Monitor = performanceTrackingMonitor;
            var expressMessageDispatcher = ((ExpressMessageDispatcher)ServiceLocator.Get<IExpressMessageDispatcher>());
            expressMessageDispatcher.Monitor = performanceTrackingMonitor;

            // The cast requires the singleton behind IErrorHandler to be an ErrorHandler, whose
            // RouteErrors is then switched on.
            if (isHostedUnderTeamCity())
            {
                ((ErrorHandler)ServiceLocator.Get<IErrorHandler>()).RouteErrors = true;
                ServiceLocator.Instance.AddInstance(
                    new TeamCityStatusReporter(
                        parameters.TeamCityDisableTestReporting,
                        parameters.TeamCityTestFilter));

                // TeamCityDisableTestNotRunFailureReporting takes priority over
                // IgnoredFilteredTestsInRunFailureReporting; with neither set, the plain
                // ConsoleOutput is used.
                if (parameters.TeamCityDisableTestNotRunFailureReporting)
                {                
                    ServiceLocator.Instance.AddInstance<IConsoleOutput>(new ConsoleOutputIgnoreNotRunTests());
                }
                else if (parameters.IgnoredFilteredTestsInRunFailureReporting)
                {
                    ServiceLocator.Instance.AddInstance<IConsoleOutput>(new ConsoleOutputIgnoreFilteredNotRunTests());
                }
                else 
                { 
                    ServiceLocator.Instance.AddInstance<IConsoleOutput>(new ConsoleOutput()); 
                }

                // The reporter depends only on IgnoredFilteredTestsInRunFailureReporting, so with
                // both flags set the run gets ConsoleOutputIgnoreNotRunTests together with the
                // reporter that ignores filtered tests.
                if (parameters.IgnoredFilteredTestsInRunFailureReporting)
                {
                    ServiceLocator.Instance.AddInstance<ConsoleReturnResultReporter>(
                        new TeamCityConsoleReturnResultReporterIgnoringFilteredTests(outputWriter));
                }
                else
                {
                    ServiceLocator.Instance.AddInstance<ConsoleReturnResultReporter>(
                        new TeamCityConsoleReturnResultReporter(outputWriter));
                }
            }
            else
            {
                // Outside TeamCity both reporting flags are ignored.
                ServiceLocator.Instance.AddInstance<IConsoleOutput>(new ConsoleOutput());
                ServiceLocator.Instance.AddInstance<ConsoleReturnResultReporter>(
                    new ConsoleReturnResultReporter(outputWriter));
            }
            
            // Needs the SettingsEngine from PreinitialiseConsoleSettings and registers the
            // IClientSettingsBlock used a few lines below.
            initialiseSettingsEngineForConsoleRun(parameters);

            // Runs after the settings engine is set up because it reads LogToFile and
            // LogOutputDirectory from CoreSettings.
            _fileLogListener = InitialiseFileLogging(parameters, logBuffer);

            Logger.LogLine($"Using output reporting from {ServiceLocator.Get<IConsoleOutput>().GetType().Name} and {ServiceLocator.Get<ConsoleReturnResultReporter>().GetType().Name}");
            // Engine hosting is set to SharedProcess at the global target after the global config
            // file has been loaded.
            ServiceLocator.Get<IClientSettingsBlock>()
                .SetSettingValue(
                    new TargetedSetting(ServiceLocator.Get<ClientSettings>().EngineHostingStrategy, new GlobalSettingsTarget()),
                    EngineHostingStrategy.SharedProcess);

            // A new CpuCoreAllocator is registered only when TryRegisterForCoreControl returns
            // false.
            if (!CpuCoreAllocator.TryRegisterForCoreControl())
            {
                ServiceLocator.Instance.AddInstance(new CpuCoreAllocator());
            }
        }
        
        /// <summary>
        /// The environment is read on each call, and any non-empty TEAMCITY_VERSION value counts.
        /// </summary>
        private static bool isHostedUnderTeamCity()
        {
            return !Environment.GetEnvironmentVariable("TEAMCITY_VERSION").IsEmptyOrNull();
        }

        public static CoreFileLogListener? InitialiseFileLogging(ConsoleExecutionParameters parameters, SharedMemoryLogBuffer logBuffer)
        {
            var coreSettings = ServiceLocator.Get<CoreSettings>();
            // With LogToFile on, a rolling log goes to LogOutputDirectory with the prefix 'MCP' in
            // MCP circular mode and 'CONSOLE' otherwise; this is independent of the engine log
            // below, so both can be active at once.
            if (coreSettings.LogToFile.Get())
            {
                logBuffer.RegisterListener(new RollingFileLogListener(
                    coreSettings.LogOutputDirectory.Get(),
                    parameters.McpCircularMode ? "MCP" : "CONSOLE"));
            }
            
            if (!ShouldWriteEngineLog(parameters))
            {
                return null;
            }
            
            // EngineLog.txt is written to the results output directory; the returned listener is
            // the one run disposes before exit.
            var fileLogListener = new CoreFileLogListener(parameters.ResultsOutputDir.GetFile("EngineLog.txt"));
            logBuffer.RegisterListener(fileLogListener);
            return fileLogListener;
        }

        /// <summary>
        /// Both this and ShouldRequireCacheStoragePath return false only in MCP circular mode.
        /// </summary>
        public static bool ShouldWriteEngineLog(ConsoleExecutionParameters parameters)
        {
            return !parameters.McpCircularMode;
        }

        public static bool ShouldRequireCacheStoragePath(ConsoleExecutionParameters parameters)
        {
            return !parameters.McpCircularMode;
        }

        /// <summary>
        /// Blocks are added in a fixed order: strict hard-coded overrides, the command-line
        /// settings, hard-coded overrides, the client settings block, settings from modules, then
        /// hard-coded defaults; reordering changes the sequence in which the engine holds them.
        /// </summary>
        public static void initialiseSettingsEngineForConsoleRun(ConsoleExecutionParameters parameters)
        {
            var settingsBlock = new ClientSettingsBlock(ClientSettingsMode.ConsoleTool);
            ServiceLocator.Instance.AddInstance<IClientSettingsBlock>(settingsBlock);
            var settingsEngine = ServiceLocator.Get<SettingsEngine>();
            settingsEngine.AddSettingsBlockToEngine(new HardCodedSettingsBlock(getStrictHardCodedSettingOverrides()));
            settingsEngine.AddSettingsBlockToEngine(parameters.Settings);
            settingsEngine.AddSettingsBlockToEngine(new HardCodedSettingsBlock(getHardCodedSettingOverrides()));
            settingsEngine.AddSettingsBlockToEngine(settingsBlock);
            // Modules must be loaded before AddSettingsFromModules can collect their settings.
            EngineServiceInitialiser.loadModules();
            settingsEngine.AddSettingsFromModules();
            settingsEngine.AddSettingsBlockToEngine(new HardCodedSettingsBlock(getHardCodedSettingDefaults()));
            // The global config is loaded last, into a block that is already registered with the
            // engine.
            settingsBlock.LoadGlobalConfig(parameters.GlobalConfigFilePath);
        }

        /// <summary>
        /// Keys are built with nameof so they follow property renames; values are boxed exactly as
        /// written, e.g. 20u is a uint, not an int.
        /// </summary>
        private static Dictionary<string, object> getStrictHardCodedSettingOverrides()
        {
            return new Dictionary<string, object>
            {
                { nameof(ClientSettings.AlignOutOfDateStatusWithImpactStatus), false },
                { nameof(ClientSettings.ExtractCoverageReportStructure), true },
                { nameof(ClientSettings.GridMaxReconnectionAttempts), 20u }
            };
        }

        /// <summary>
        /// Holds the same entries as the strict overrides, plus FastLaneThreads set to 0.
        /// </summary>
        private static Dictionary<string, object> getHardCodedSettingOverrides()
        {
            return new Dictionary<string, object>
            {
                { nameof(ClientSettings.FastLaneThreads), 0u },
                { nameof(ClientSettings.AlignOutOfDateStatusWithImpactStatus), false },
                { nameof(ClientSettings.ExtractCoverageReportStructure), true },
                { nameof(ClientSettings.GridMaxReconnectionAttempts), 20u }
            };
        }

        /// <summary>
        /// Also sets LogVerbosity to DetailedError and PipelineOptimisationPriority to Throughput,
        /// and repeats the FastLaneThreads, ExtractCoverageReportStructure and
        /// GridMaxReconnectionAttempts values.
        /// </summary>
        private static Dictionary<string, object> getHardCodedSettingDefaults()
        {
            return new Dictionary<string, object>
            {
                { nameof(CoreSettings.LogVerbosity), LogVerbosity.DetailedError },
                { nameof(ClientSettings.FastLaneThreads), 0u },
                { nameof(ClientSettings.PipelineOptimisationPriority), PipelineOptimisationPriority.Throughput },
                { nameof(ClientSettings.ExtractCoverageReportStructure), true },
                { nameof(ClientSettings.GridMaxReconnectionAttempts), 20u }
            };
        }
    }
}
