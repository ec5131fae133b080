/*
 * Runs one end-to-end engine session from parsed console parameters and turns its outcome into a
 * return code. Execute picks the IDE version and build engine, subscribes to engine events, queues
 * loading of the solution or project, and then blocks until the engine finishes. Loading publishes
 * a solution-opened event, which solutionOpened answers by switching the engine mode, and the
 * projects are handed over once the engine reports it is initialised. Then reports are written,
 * the result is computed and the engine is shut down. MCP circular mode instead waits for a
 * shutdown event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.EngineModes;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Processing;
using nCrunch.Client.Reports;
using nCrunch.Client.Settings;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Settings;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.BuildManagement;
using nCrunch.Core.Events;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;

namespace NCrunch.Console
{
    public class ConsoleExecutor
    {
        /// <summary>
        /// Built once by reflection: each type in the IExportableReport assembly that implements
        /// the interface is created through its parameterless constructor, so a new report class is
        /// written at the end of every run without further registration.
        /// </summary>
        private static readonly IExportableReport[] _reports = typeof(IExportableReport).Assembly.GetTypes()
            .Where(t=>t.GetInterface(typeof(IExportableReport).FullName) != null)
            .Select(Activator.CreateInstance)
            .Cast<IExportableReport>()
            .ToArray();

        /// <summary>
        /// Kept for solutionOpened, which runs as an event handler and needs the engine mode name.
        /// </summary>
        private ConsoleExecutionParameters _parameters;
        private IDEVersion _ideVersion;
        private BuildEngineId _buildEngine;
        /// <summary>
        /// Blocks keepMcpSessionAlive until mcpShuttingDown signals it; once set it stays set.
        /// </summary>
        private readonly ManualResetEvent _mcpShutdownRequested = new ManualResetEvent(false);
        
        public ConsoleReturnResult Execute(ConsoleExecutionParameters parameters)
        {
            _parameters = parameters;

            var buildEngines = new MSBuildEngineRegistry(null).AddAllBuildEngines();
            // Same value that ConsoleExecutionParameters stores for '/VS dotnet'.
            const IDEVersion specificDotNetSdkIDEVersion = (IDEVersion)9999;

            if (parameters.VisualStudioVersion == specificDotNetSdkIDEVersion)
            {
                _ideVersion = specificDotNetSdkIDEVersion;
            }
            else
            {
                // Without the dotnet value, an installed Visual Studio is required even when /VS
                // names a version. An explicit /VS still wins over the highest one found.
                var highestSupportedVSVersion = buildEngines.GetHighestSupportedVSVersion();
                if (highestSupportedVSVersion == null)
				    throw new BuildEngineNotFoundException("Could not find an installation of Visual Studio");
			    
                _ideVersion = parameters.VisualStudioVersion ?? highestSupportedVSVersion.Value;
            }

            //avoid trying to use dotnet core sdk for dev tools with full .net framework
            if (_ideVersion == specificDotNetSdkIDEVersion || (!parameters.VisualStudioVersion.HasValue && _ideVersion < IDEVersion.VS2017))
            {
                // The configured BuildSdk setting wins; the highest installed dotnet SDK is used
                // only when it is null.
                _buildEngine = ServiceLocator.Get<CoreSettings>().BuildSdk.Get();

                var installedDotNetSdks = DotNetCoreSdkDirectory.GetInstalledSdkDirectories();
                if ((_buildEngine == null) && (installedDotNetSdks != null) && installedDotNetSdks.Any())
                    _buildEngine = new BuildEngineId(DotNetCoreSdkDirectory.GetHighestDotNetSdkVersion());
                
                // A missing SDK is fatal only for '/VS dotnet'; an older auto-detected Visual
                // Studio falls through to its own build engine below.
                if ((_buildEngine == null) && (_ideVersion == specificDotNetSdkIDEVersion))
                    throw new BuildEngineNotFoundException("Could not find an installation of the dotnet SDK");
            }
            
            if (_buildEngine == null)
                _buildEngine = new BuildEngineId(_ideVersion);

            if (parameters.McpCircularMode)
                ServiceLocator.Instance.AddInstance<SolutionFileSynchroniser>(new SolutionFileSynchroniser(new IDEDescriptor(_ideVersion, false), _buildEngine));

            // Subscribed before the load is queued, because the load publishes
            // DteSolutionOpenedEvent and the engine mode switch happens in this handler.
            EventRouter.SubscribeTo<DteSolutionOpenedEvent>(solutionOpened);

            if (parameters.McpCircularMode)
                EventRouter.SubscribeTo<ShuttingDownEvent>(mcpShuttingDown);

            // Loading runs on the core action queue; this thread only waits.
            nCrunch.Core.Threading.QueuedActionHandler.QueueCoreAction(()=>
            {
                if (parameters.SolutionFilePath != null)
                    executeUsingSolution(parameters, _ideVersion, _buildEngine);
                else
                    executeUsingProject(parameters, _ideVersion, _buildEngine);
            });

            ServiceLocator.Get<EngineHost>().WaitForEngineToFinish();

            // In MCP circular mode no reports or result are produced and the engine is not shut
            // down here; OK is returned only after a ShuttingDownEvent.
            if (parameters.McpCircularMode)
                return keepMcpSessionAlive();

            Logger.LogLine(LogVerbosity.Normal, "Reporting engine execution results");

            writeReports(parameters);

            // The result is read from the model and processing queue before shutDownEngine
            // publishes the shutdown events.
            var result = getConsoleReturnResult(parameters.TeamCityDisableTestNotRunFailureReporting);
            shutDownEngine();
            Logger.LogLine(LogVerbosity.Normal, "Returning result: " + result);
            return result;
        }

        private ConsoleReturnResult keepMcpSessionAlive()
        {
            Logger.LogLine(LogVerbosity.Normal, "MCP circular mode is keeping the console engine session alive");
            _mcpShutdownRequested.WaitOne();
            return ConsoleReturnResult.OK;
        }

        private void mcpShuttingDown(ShuttingDownEvent e)
        {
            _mcpShutdownRequested.Set();
        }

        /// <summary>
        /// Not called directly; passed as a callback inside EngineModeSwitchedInUIEvent.
        /// </summary>
        private void dumpEnvironmentAndSettingsStateToLog()
        {
            Logger.LogLine(LogVerbosity.Normal, "Beginning end-to-end run of solution using tools from platform '" + _buildEngine.GetName() + "'");            
            
            Logger.LogLine(LogVerbosity.High, "Now dumping raw settings.  Note that not all of these settings are used by the console tool:");

            var settingsEngine = ServiceLocator.Get<SettingsEngine>();
            foreach (var setting in settingsEngine.GetSettingsOfKind(SettingKind.TextFileSection | SettingKind.SpecialSection))
            {
                if (setting.Name.IsEmptyOrNull())
                    continue;

                var value = settingsEngine.GetSettingValue(setting, true);
                Logger.LogLine(LogVerbosity.High, setting.Name + " = '" + value.ToStringWithNullTolerance() + "'");

                // Strings are excluded because they are IEnumerable too and would be logged one
                // character per line; other collections get one indented line per non-null
                // element.
                if ((value != null) && !(value is string) && (value is IEnumerable))
                    foreach (var subValue in (IEnumerable)value)
                    {
                        if (subValue != null)
                            Logger.LogLine(LogVerbosity.High, "      " + subValue);
                    }
            }
        }

        private void solutionOpened(DteSolutionOpenedEvent e)
        {
            var engineModeId = new EngineModeId(_parameters.EngineModeName, EngineModeScope.Personal);
            // The lookup runs only when /E was given. A name with no matching mode logs an error
            // and terminates the process with GeneralFailure.
            if (!_parameters.EngineModeName.IsEmptyOrNull() && ServiceLocator.Get<IClientSettingsBlock>().FindEngineMode(engineModeId) == null)
            {
                ServiceLocator.Get<IErrorHandler>().LogError("Unable to switch to engine mode '" + _parameters.EngineModeName + "' because no engine mode could be found with this name in the configuration set.  Please be aware that engine mode names are case sensitive.");
                ServiceLocator.Get<IEmergencyProcessTerminator>().SelfTerminate(ConsoleReturnResult.GeneralFailure);
                return;
            }

            Logger.LogLine(LogVerbosity.Normal, "Console tool is using engine mode: " + engineModeId);
            EventRouter.Publish(new EngineModeSwitchedInUIEvent(engineModeId, false, dumpEnvironmentAndSettingsStateToLog));
        }

        private void shutDownEngine()
        {
            Logger.LogLine(LogVerbosity.Normal, "Shutting down engine");

            // Disabling is published before shutting down, then the engine is waited on again as
            // after the run.
            EventRouter.Publish(new SystemDisabledEvent());
            EventRouter.Publish(new ShuttingDownEvent());

            ServiceLocator.Get<EngineHost>().WaitForEngineToFinish();
        }

        /// <summary>
        /// Initialises the console output with the snapshot, processing tasks and model store, then
        /// ConsoleReturnResultReporter derives the return code from it and the full test list.
        /// </summary>
        private ConsoleReturnResult getConsoleReturnResult(bool disableTestNotRunFailureReporting)
        {
            var testData = ServiceLocator.Get<IModelDataStore>().AllTests;
            var tasks = ServiceLocator.Get<IProcessingQueue>().Tasks;
            var snapshot = ServiceLocator.Get<ISnapshot>();

            var consoleOutput = ServiceLocator.Get<IConsoleOutput>();

            consoleOutput.Initialise(snapshot, tasks, ServiceLocator.Get<IModelDataStore>());

            return ServiceLocator.Get<ConsoleReturnResultReporter>().Report(consoleOutput, testData);
        }

        private void writeReports(ConsoleExecutionParameters parameters)
        {
            parameters.ResultsOutputDir.EnsureExists();

            foreach (var report in _reports)
            {
                try
                {
                    // Directory reports receive the output directory itself; the rest get a file
                    // in it named by DefaultFileOrDirectoryName. The second argument is true
                    // unless /T was given.
                    if (report.ExportType == ReportExportType.Directory)
                    {
                        report.WriteReport(parameters.ResultsOutputDir, !parameters.ExcludeTestProjectsFromMetricsReport);
                    }
                    else
                    {
                        report.WriteReport(parameters.ResultsOutputDir.GetFile(report.DefaultFileOrDirectoryName, false),
                                           !parameters.ExcludeTestProjectsFromMetricsReport);
                    }
                }
                catch (Exception ex)
                {
                    // A failing report is logged and the loop moves on, so the remaining reports
                    // and the return code are still produced.
                    ServiceLocator.Get<IErrorHandler>().LogError("Error while writing report '" + report.GetType().FullName + "': " + ex);
                }
            }
        }

        private void executeUsingProject(ConsoleExecutionParameters parameters, IDEVersion vsVersion, BuildEngineId buildEngineId)
        {
            // A project target is presented as a one-project solution whose path is the project
            // path with a .sln extension, so App.csproj becomes App.sln; that file is not read
            // here.
            EventRouter.Publish(new DteSolutionOpenedEvent(parameters.ProjectFilePath.ChangeExtension("sln"), new[] { parameters.ProjectFilePath }));
            EventRouter.Publish(new SystemEnableAttemptedEvent());

            // The project file is read as UTF-8 text into BuildXml.
            var xml = new BuildXml(parameters.ProjectFilePath.ReadContentAsString(Encoding.UTF8));
            prepareProjectsForInitialisation(new[] {new DteProject(parameters.ProjectFilePath, xml)}, new IDEDescriptor(vsVersion,false),buildEngineId);
        }

        private void executeUsingSolution(ConsoleExecutionParameters parameters, IDEVersion vsVersion, BuildEngineId buildEngineId)
        {
            var solution = new SolutionFile();
            // The solution is parsed for the chosen IDE version before any event is published.
            solution.LoadFile(parameters.SolutionFilePath, vsVersion);

            EventRouter.Publish(new DteSolutionOpenedEvent(parameters.SolutionFilePath, solution.ProjectFiles));
            EventRouter.Publish(new SystemEnableAttemptedEvent());

            // Every project listed in the solution is read as UTF-8 up front.
            var projects = solution.ProjectFiles
                .Select(p => new DteProject(p, new BuildXml(p.ReadContentAsString(Encoding.UTF8))))
                .ToArray();

            prepareProjectsForInitialisation(projects, new IDEDescriptor(vsVersion, false), buildEngineId);
        }

        private void prepareProjectsForInitialisation(DteProject[] projects, IDEDescriptor ideDescriptor, BuildEngineId buildEngineId)
        {
            // Projects are not added now: the subscription publishes them, with the IDE descriptor
            // and build engine, when the engine raises EngineInitialisedEvent.
            EventRouter.SubscribeTo<EngineInitialisedEvent>(e => EventRouter.Publish(new DteProjectsAddedWithBuildXmlEvent(projects, ideDescriptor, buildEngineId)));
        }
    }
}
