/*
 * Exposes client configuration settings as properties marked with the System.ComponentModel
 * Category, Description, DisplayName and Editor attributes, which a PropertyGrid uses to group,
 * label and edit them. Each property reads and writes the IClientConfig resolved from
 * ServiceLocator at construction, so the proxy holds no setting values of its own. Getters turn
 * stored forms into editable ones, such as ARGB integers into Color or raw collections into
 * wrapper values, and setters turn them back. Many setters then notify the engine, either through
 * EventRouter events or by having IThreadAffinitiser reapply processor affinity. Some notify only
 * when the value actually changes, others on every assignment.
 */
using System.ComponentModel;
using System.Drawing;
using nCrunch.Client;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core.Configuration;
using nCrunch.Core.Events;
using nCrunch.Core.Processing;
using nCrunch.Core.Threading;
using nCrunch.TestExecution;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class ClientConfigProxyReduced
    {
        /// <summary>
        /// Protected so derived proxies can reach the same configuration object that these
        /// properties write to.
        /// </summary>
        protected readonly IClientConfig _config;

        public ClientConfigProxyReduced()
        {
            // The config is resolved once here, so a proxy built before the locator has an
            // IClientConfig registered cannot pick one up later.
            _config = ServiceLocator.Get<IClientConfig>();
        }

        [Category("Distributed Processing"), Description("Specifies the number of seconds to wait before trying to reconnect to a grid server after the connection is lost.  Set this to 0 to disable automatic reconnect."), DisplayName("Grid reconnection delay")]
        public int GridReconnectionDelay {
            // A plain pass-through with no event, so a new delay is only seen by code that reads
            // the config again.
            get { return _config.GridReconnectionDelayInSeconds; }
            set { _config.GridReconnectionDelayInSeconds = value; }
        }
        
        [Category("Distributed Processing"), Description("Specifies environment variable values that exist in all build and test runner processes used by NCrunch.  These variables are also present on grid nodes processing on behalf of this client, allowing them to be used for user-specific behaviour while processing over a grid."),DisplayName("Custom environment variables"), Editor(typeof(CustomEnvironmentVariablesEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public CustomEnvironmentVariablesValue CustomEnvironmentVariables {
            // Each read builds a fresh wrapper around the stored variables, giving the Editor
            // attribute's CustomEnvironmentVariablesEditor a value type to work on.
            get{ return new CustomEnvironmentVariablesValue(_config.CustomEnvironmentVariables); }
            // Only the wrapper's Variables are stored back; the setter reads value.Variables, so
            // it expects a non-null wrapper.
            set{ _config.CustomEnvironmentVariables = value.Variables; }
        }

        [Category("General"), Description("Lets you specify a custom filter to choose which tests are allowed to be executed on this machine."), DisplayName("Test filter"), Editor(typeof(TestFilterEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public SelectorNode TestFilter
        {
            // The SelectorNode is stored and returned as is, with no conversion or event, so edits
            // made by TestFilterEditor reach the config only through this setter.
            get { return _config.TestFilter; }
            set { _config.TestFilter = value; }
        }

        [Category("General"), Description("Defines a directory path where NCrunch temporary workspaces will be stored while running builds and tests.  If left blank, this will default to the windows temp directory.  DO NOT SET THIS TO A DIRECTORY THAT CONTAINS YOUR DATA AS NCRUNCH WILL REGULARLY REMOVE FILES FROM THE WORKSPACE BASE PATH.  Setting this to the file path on a RAM-drive will greatly improve performance."), DisplayName("Workspace base path"), Editor(typeof(WorkspaceBasePathEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public DirectoryPath WorkspaceBasePath
        {
            // Stored without any check of the path's contents; the Editor attribute supplies
            // WorkspaceBasePathEditor for picking it.
            get { return _config.WorkspaceBasePath; }
            set { _config.WorkspaceBasePath = value; }
        }

        [Category("General"), Description("When set to TRUE, NCrunch will automatically check for newer available versions."), DisplayName("Check for updates")]
        public bool CheckForUpdates {
            get { return _config.CheckForUpdates; }
            set { _config.CheckForUpdates = value; }
        }

        [Category("Performance"), Description("Defines the maximum amount of memory (in bytes) an NCrunch build process is allowed to use before it is marked for recycling.  No limit will be enforced when this is set to 0."), DisplayName("Build process memory limit (in bytes)")]
        public long BuildProcessMemoryLimit
        {
            get { return _config.BuildProcessMemoryLimit; }
            // The setter compares first so that assigning an unchanged value triggers no reset;
            // for example, setting 0 while the limit is already 0 publishes nothing.
            set
            {
                if (_config.BuildProcessMemoryLimit != value)
                {
                    _config.BuildProcessMemoryLimit = value;
                    // The reset is requested after the new limit is stored, so handlers of the
                    // event read the updated value.
                    publishCacheResetEvent();
                }
            }
        }

        [Category("Performance"), Description("Defines the maximum amount of memory (in bytes) an NCrunch test process is allowed to use before it is marked for recycling.  No limit will be enforced when this is set to 0."), DisplayName("Test process memory limit (in bytes)")]
        public long TestProcessMemoryLimit
        {
            get { return _config.TestProcessMemoryLimit; }
            set
            {
                // Uses the same compare-then-store-then-reset order as BuildProcessMemoryLimit,
                // sharing publishCacheResetEvent.
                if (_config.TestProcessMemoryLimit != value)
                {
                    _config.TestProcessMemoryLimit = value;
                    publishCacheResetEvent();
                }
            }
        }

        /// <summary>
        /// Shared by both memory-limit setters; it publishes a SystemResetRequiredEvent through
        /// EventRouter.
        /// </summary>
        private static void publishCacheResetEvent()
        {
            EventRouter.Publish(new SystemResetRequiredEvent());
        }

        [Category("Performance"), Description("Sets the number of background processing threads that will be reserved for picking up time-critical tasks that are held in NCrunch's processing queue.  This number must always be lower than the MaxNumberOfProcessingThreads setting."), DisplayName("Fast lane threads")]
        public int FastLaneThreads
        {
            // Stored as given, with no event, so the value is picked up by whatever reads the
            // config next.
            get { return _config.FastLaneThreads; }
            set { _config.FastLaneThreads = value; }
        }

        [Category("Performance"), Description("Sets the time threshold (in milliseconds) below which testing tasks held in the processing queue are considered to be time-critical.  This setting is only effective when used in combination with the FastLaneThreads setting."), DisplayName("Fast lane threshold (in ms)")]
        public int FastLaneThresholdInMilliseconds
        {
            // A plain pass-through; per its Description it only matters alongside FastLaneThreads.
            get { return _config.FastLaneThresholdInMilliseconds; }
            set { _config.FastLaneThresholdInMilliseconds = value; }
        }

        [Category("Performance"), Description("Adds an artificial delay (in milliseconds) that NCrunch will wait before executing builds after changes are made to the solution.  This setting will degrade feedback times but can help to reduce system load, especially on large projects."), DisplayName("Sliding build delay (in ms)")]
        public int SlidingBuildDelayInMilliseconds
        {
            // A plain pass-through with no event.
            get { return _config.SlidingBuildDelayInMilliseconds; }
            set { _config.SlidingBuildDelayInMilliseconds = value; }
        }

        [Category("Performance"), Description("Defines the maximum number of background activites to be performed by the build/execution engine concurrently.  Increasing this will greatly improve response time at the expense of additional system load.  Note that some integration tests do not handle concurrent execution particularly well."), DisplayName("Max number of processing threads")]
        public int MaxNumberOfProcessingThreads
        {
            get { return _config.MaxNumberOfProcessingThreads; }
            // Unlike the memory limits, this setter has no equality check, so every assignment,
            // even of the current value, publishes both events.
            set
            {
                _config.MaxNumberOfProcessingThreads = value;
                // The pool-size event comes first and the queue work-status event second, both
                // after the new count is stored so handlers see it.
                EventRouter.Publish(new ProcessPoolSizeChangedEvent());
                EventRouter.Publish(new ProcessingQueueWorkStatusChangedEvent());
            }
        }

        [Category("Performance"), Description("Defines the maximum number of NCrunch test runner processes that are allowed to sit idle at any one time, not including processes that are required to support parallel execution.  Set this to 0 if you wish to make NCrunch more memory efficient at the expense of engine performance."), DisplayName("Max number of test runner processes to pool")]
        public int MaxTestRunnerProcessesToPool
        {
            get { return _config.MaxTestRunnerProcessesToPool; }
            // Every assignment publishes ProcessPoolSizeChangedEvent, the same event
            // MaxNumberOfProcessingThreads raises, after storing the new count.
            set
            {
                _config.MaxTestRunnerProcessesToPool = value;
                EventRouter.Publish(new ProcessPoolSizeChangedEvent());
            }
        }

        [Category("General"), Description("Controls the level of detail when reporting logs from the build/execution engine.  A higher verbosity will provide more information at the expense of engine performance."), DisplayName("Logging verbosity")]
        public LogVerbosity LogVerbosity
        {
            get { return _config.LogVerbosity; }
            // Stored without publishing an event.
            set
            {
                _config.LogVerbosity = value;
            }
        }
        
        [Category("General"), Description("Determines whether the build/execution engine will log details to an output window in Visual Studio.  This can be a useful diagnostic tool, though heavy logging to the UI can slow down builds and test execution."),DisplayName("Log to output window")]
        public bool LogToOutputWindow {
            get { return _config.LogToOutputWindow; }
            set { _config.LogToOutputWindow = value; }
        }

        [Category("General"), Description("Allows you to specify a list of 'capabilities' that apply to this computer.  Tests requiring a capability (using NCrunch.Framework.RequiresCapabilityAttribute) that is not provided will not be executed on this computer.  Capabilities are specified as a list of strings, with each individual capability existing on a new line."), DisplayName("Capabilities of this computer")]
        public string[] Capabilities
        {
            // Reads the string array held by the stored CapabilitySet.
            get { return _config.Capabilities.Capabilities; }
            set
            {
                // A new CapabilitySet is built from the incoming array on each assignment rather
                // than changing the existing set.
                _config.Capabilities = new CapabilitySet(value);
                // Capabilities decide which tests this machine may run, so the processing queue is
                // told its work status may have changed.
                EventRouter.Publish(new ProcessingQueueWorkStatusChangedEvent());
            }
        }

        [Category("Performance"), Description("A comma delimited set of zero based CPU core identifiers that describe the cores Visual Studio is allowed to run on.  This can be used to balance processing resources between NCrunch and Visual Studio."), DisplayName("CPU cores assigned to Visual Studio")]
        public string CPUCoresAssignedToVisualStudio
        {
            get { return _config.CPUCoresAssignedToVisualStudio; }
            // Compared as strings, so "0,1" and "0, 1" count as different and both trigger
            // reapplication.
            set
            {
                if (_config.CPUCoresAssignedToVisualStudio != value)
                {
                    _config.CPUCoresAssignedToVisualStudio = value;
                    // The affinitiser is resolved at call time and told to reapply affinity to all
                    // threads once the new core list is stored.
                    ServiceLocator.Get<IThreadAffinitiser>().ApplyProcessorAffinityToAllThreads();
                }
            }
        }

        [Category("Performance"), Description("A comma delimited set of zero based CPU core identifiers that describe the cores NCrunch is allowed to run on.  This can be used to balance processing resources between NCrunch and Visual Studio."), DisplayName("CPU cores assigned to NCrunch")]
        public string CPUCoresAssignedToNCrunch
        {
            get { return _config.CPUCoresAssignedToNCrunch; }
            // Mirrors CPUCoresAssignedToVisualStudio: an actual change stores the new list and
            // then reapplies affinity to all threads.
            set
            {
                if (_config.CPUCoresAssignedToNCrunch != value)
                {
                    _config.CPUCoresAssignedToNCrunch = value;
                    ServiceLocator.Get<IThreadAffinitiser>().ApplyProcessorAffinityToAllThreads();
                }
            }
        }

        [Category("Performance"), Description("When this setting is enabled, NCrunch will auto-terminate test runner executables when no tests are left to be executed.  While this may improve the memory-efficiency of NCrunch, it also means that pre-loaded task runner executables will be unavailable for processing of newly queued tests."), DisplayName("Terminate test runner tasks when all test execution is complete")]
        public bool TerminateTestRunnerTasksOnExecutionComplete
        {
            get { return _config.TerminateTestRunnerTasksOnExecutionComplete; }
            // The event carries the new value itself, and it is only published when the value
            // differs from the stored one.
            set
            {
                if (_config.TerminateTestRunnerTasksOnExecutionComplete != value)
                {
                    _config.TerminateTestRunnerTasksOnExecutionComplete = value;
                    EventRouter.Publish(new TestTaskTerminationSettingChangedEvent(value));
                }
            }
        }

        [Category("Coverage Markers"), Description("When set to TRUE, NCrunch will automatically reverse the brightness of any marker colour that clashes with the Visual Studio background.  This is useful for people that regularly change their VS colour scheme and want their markers to stay visible."), DisplayName("Auto adjust clashing marker colours")]
        public bool AutoAdjustMarkerColors {
            get { return _config.AutoAdjustMarkerColors; }
            // Every assignment publishes CodeCoverageNeedsUpdatingEvent, with no equality check.
            set { _config.AutoAdjustMarkerColors = value; EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent()); }
        }

        [Category("Coverage Markers"), Description("Defines the color used to display inline code coverage markers that indicate lines of code with no tests covering them."), DisplayName("Marker colour for lines with no coverage")]
        public Color MarkerColorNoCoverage {
            // Colours are stored as ARGB integers, so opaque red, for example, is stored as -65536
            // (0xFFFF0000); FromArgb rebuilds an equal colour, but one read back this way is not a
            // named colour.
            get { return Color.FromArgb(_config.MarkerColorNoCoverage); }
            // The colour is stored before the coverage update event is published, so handlers see
            // the new value.
            set { _config.MarkerColorNoCoverage = value.ToArgb(); EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent()); }
        }

        [Category("Coverage Markers"), Description("Defines the color used to display inline code coverage markers that indicate lines of code with only passing tests covering them."), DisplayName("Marker colour for lines with passing coverage")]
        public Color MarkerColorPassingCoverage {
            // Same int-to-Color round trip and update event as MarkerColorNoCoverage.
            get { return Color.FromArgb(_config.MarkerColorPassingCoverage); }
            set { _config.MarkerColorPassingCoverage = value.ToArgb(); EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent()); }
        }

        [Category("Coverage Markers"), Description("Defines the color used to display inline code coverage markers that indicate lines of code with failing tests covering them."), DisplayName("Marker colour for lines with failing coverage")]
        public Color MarkerColorFailingCoverage {
            // Same int-to-Color round trip and update event as the other marker colours.
            get { return Color.FromArgb(_config.MarkerColorFailingCoverage); }
            set { _config.MarkerColorFailingCoverage = value.ToArgb(); EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent()); }
        }

        [Category("Tool Window Colors"), Description("Defines the colors used for all NCrunch tool windows.")]
        [DisplayName("NCrunch tool window colors")]
        [Editor(typeof(ToolWindowColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public ToolWindowColorValues ToolWindowColors 
        {
            // Five separate config values are packed into one new ToolWindowColorValues on each
            // read, so ToolWindowColorEditor can edit them as a single value.
            get
            {
                return new ToolWindowColorValues(
                    _config.UseVSColors,
                    Color.FromArgb(_config.ForegroundColor),
                    Color.FromArgb(_config.BackgroundColor),
                    Color.FromArgb(_config.SecondaryForegroundColor),
                    Color.FromArgb(_config.SecondaryBackgroundColor)
                );
            }
            // The setter maps names across: the tool window background and text colours become
            // BackgroundColor and ForegroundColor, and the output text and output background
            // colours become SecondaryForegroundColor and SecondaryBackgroundColor.
            set
            {
                _config.BackgroundColor = value.ToolWindowBackgroundColor.ToArgb();
                _config.ForegroundColor = value.ToolWindowTextColor.ToArgb();
                _config.SecondaryForegroundColor = value.ToolWindowOutputTextColor.ToArgb();
                _config.SecondaryBackgroundColor = value.ToolWindowOutputBackgroundColor.ToArgb();
                _config.UseVSColors = value.UseVSColors;
                // Published once after all five values are written, so listeners never see a
                // partly updated colour set.
                EventRouter.Publish(new UIColorConfigurationChangedEvent());
            }
        }
    }
}
