/*
 * Exposes the client configuration as a set of properties that a PropertyGrid can show, with the
 * grid's label, group, help text and custom editor taken from the System.ComponentModel attributes
 * on each property. Every property reads and writes through the single IClientConfig that the
 * constructor fetches from ServiceLocator. Some values are converted on the way: colours are
 * stored as ARGB integers, the font is split into name, size and style, and capabilities are
 * wrapped in a CapabilitySet. Many setters also publish an event through EventRouter after
 * writing, so other parts can react, for example by requesting an IDE restart or a system reset,
 * resizing process pools or redrawing coverage and UI.
 */
using nCrunch.Client;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.Settings.ChangeHandlers;
using nCrunch.Client.UI;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Core.Configuration;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.Processing;
using nCrunch.Core.Threading;
using nCrunch.TestExecution;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using System.ComponentModel;
using System.Drawing.Design;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    /// <summary>
    /// Holds no setting values of its own; each getter reads the live config, so the grid always
    /// shows what IClientConfig currently holds.
    /// </summary>
    public class ClientConfigProxyVS2008
    {
        /// <summary>
        /// The one config instance behind every property; protected, so derived classes can reach
        /// it as well.
        /// </summary>
        protected readonly IClientConfig _config;

        public ClientConfigProxyVS2008()
        {
            // Resolved once, at construction. Later changes to what ServiceLocator returns do not
            // reach an existing proxy.
            _config = ServiceLocator.Get<IClientConfig>();
        }

        [DisplayName("Project load timeout")]
        [Category("General")]
        [Description("Specifies the number of seconds NCrunch should wait before considering all projects in the solution as being fully reported by the IDE.  Setting this to a lower value can improve startup times for solutions with unloaded or unsupported projects.")]
        public int ProjectLoadTimeoutInSeconds
        {
            // Plain pass-through: any int, including zero or a negative, is handed to the config
            // unchanged, and no event is raised.
            get { return _config.ProjectLoadTimeoutInSeconds; }
            set { _config.ProjectLoadTimeoutInSeconds = value; }
        }

        [DisplayName("Grid reconnection delay")]
        [Description("Specifies the number of seconds to wait before trying to reconnect to a grid server after the connection is lost.  Set this to 0 to disable automatic reconnect.")]
        [Category("Distributed Processing")]
        public int GridReconnectionDelay
        {
            // The grid label comes from DisplayName, so the property name can differ from the
            // config member it maps to (GridReconnectionDelayInSeconds).
            get { return _config.GridReconnectionDelayInSeconds; }
            set { _config.GridReconnectionDelayInSeconds = value; }
        }

        [DisplayName("Custom environment variables")]
        [Description("Specifies environment variable values that exist in all build and test runner processes used by NCrunch.  These variables are also present on grid nodes processing on behalf of this client, allowing them to be used for user-specific behaviour while processing over a grid.")]
        [Category("Distributed Processing")]
        [Editor(typeof(CustomEnvironmentVariablesEditor), typeof(UITypeEditor))]
        public CustomEnvironmentVariablesValue CustomEnvironmentVariables
        {
            // Each read wraps the config's variables in a new CustomEnvironmentVariablesValue for
            // the editor; the setter unwraps Variables again, so the assigned value must not be
            // null.
            get { return new CustomEnvironmentVariablesValue(_config.CustomEnvironmentVariables); }
            set { _config.CustomEnvironmentVariables = value.Variables; }
        }

        [DisplayName("Test filter")]
        [Description("Lets you specify a custom filter to choose which tests are allowed to be executed on this machine.")]
        [Editor(typeof(TestFilterEditor), typeof(UITypeEditor))]
        [Category("General")]
        public SelectorNode TestFilter
        {
            // The selector tree is stored as given; TestFilterEditor, named in the Editor
            // attribute, is what builds it in the grid.
            get { return _config.TestFilter; }
            set { _config.TestFilter = value; }
        }

        [DisplayName("Workspace base path")]
        [Description("Defines a directory path where NCrunch temporary workspaces will be stored while running builds and tests.  If left blank, this will default to the windows temp directory.  DO NOT SET THIS TO A DIRECTORY THAT CONTAINS YOUR DATA AS NCRUNCH WILL REGULARLY REMOVE FILES FROM THE WORKSPACE BASE PATH.  Setting this to the file path on a RAM-drive will greatly improve performance.")]
        [Editor(typeof(WorkspaceBasePathEditor), typeof(UITypeEditor))]
        [Category("General")]
        public DirectoryPath WorkspaceBasePath
        {
            // Passed straight through; WorkspaceBasePathEditor provides the grid's editing UI for
            // this value.
            get { return _config.WorkspaceBasePath; }
            set { _config.WorkspaceBasePath = value; }
        }

        [DisplayName("Check for updates")]
        [Description("When set to TRUE, NCrunch will automatically check for newer available versions.")]
        [Category("General")]
        public bool CheckForUpdates
        {
            get { return _config.CheckForUpdates; }
            set { _config.CheckForUpdates = value; }
        }

        [DisplayName("Track engine performance")]
        [Description("When set to TRUE, NCrunch will report engine performance data in the Tests Window for each test.  Requires the IDE to be restarted when changed.")]
        [Category("Performance")]
        public bool TrackEnginePerformanceData
        {
            get { return _config.TrackEnginePerformanceData; }
            set
            {
                // Comparing first means that re-assigning the current value publishes nothing, so
                // a restart is only requested on a real change.
                if (_config.TrackEnginePerformanceData != value)
                {
                    _config.TrackEnginePerformanceData = value;
                    // Published after the new value is stored, so any handler that reads the
                    // config sees the updated flag.
                    EventRouter.Publish(new IdeRestartRequiredEvent());
                }
            }
        }

        [DisplayName("Build process memory limit (in bytes)")]
        [Description("Defines the maximum amount of memory (in bytes) an NCrunch build process is allowed to use before it is marked for recycling.  No limit will be enforced when this is set to 0.")]
        [Category("Performance")]
        public long BuildProcessMemoryLimit
        {
            get { return _config.BuildProcessMemoryLimit; }
            set
            {
                // Only a real change triggers a reset; setting 0 when the limit is already 0 does
                // nothing, while 0 to 500000000 stores the value and resets once.
                if (_config.BuildProcessMemoryLimit != value)
                {
                    _config.BuildProcessMemoryLimit = value;
                    // A changed build memory limit leads to a system reset rather than an IDE
                    // restart.
                    RequestSystemReset();
                }
            }
        }

        [DisplayName("Test process memory limit (in bytes)")]
        [Description("Defines the maximum amount of memory (in bytes) an NCrunch test process is allowed to use before it is marked for recycling.  No limit will be enforced when this is set to 0.")]
        [Category("Performance")]
        public long TestProcessMemoryLimit
        {
            get { return _config.TestProcessMemoryLimit; }
            set
            {
                if (_config.TestProcessMemoryLimit != value)
                {
                    _config.TestProcessMemoryLimit = value;
                    // Same pattern as the build limit: write first, then request the reset, so it
                    // runs against the new limit.
                    RequestSystemReset();
                }
            }
        }

        /// <summary>
        /// Shared by the two memory-limit setters and the hosting-strategy setter; static because
        /// it uses no instance state.
        /// </summary>
        private static void RequestSystemReset()
        {
            EventRouter.Publish(new SystemResetRequiredEvent());
        }

        [DisplayName("Engine hosting strategy")]
        [Description("Controls where the NCrunch engine is hosted.  This can be done inside the IDE process, or as a separate .EXE with its own memory space.  Hosting the engine outside the IDE is generally recommended for better responsiveness and stability.")]
        [Category("Performance")]
        public EngineHostingStrategy EngineHostingStrategy
        {
            get { return _config.EngineHostingStrategy; }
            set
            {
                if (_config.EngineHostingStrategy != value)
                {
                    // The old strategy must be captured before overwriting, because the event
                    // chosen depends on where the engine was hosted, not on where it is going.
                    // InIDEProcess to any other value asks for an IDE restart; any other change,
                    // including a move into InIDEProcess, only asks for a system reset.
                    var original = _config.EngineHostingStrategy;
                    _config.EngineHostingStrategy = value;
                    if (original == EngineHostingStrategy.InIDEProcess)
                        EventRouter.Publish(new IdeRestartRequiredEvent());
                    else
                        RequestSystemReset();
                }
            }
        }

        [DisplayName("Fast lane threads")]
        [Description("Sets the number of background processing threads that will be reserved for picking up time-critical tasks that are held in NCrunch's processing queue.  This number must always be lower than the MaxNumberOfProcessingThreads setting.")]
        [Category("Performance")]
        public int FastLaneThreads
        {
            get { return _config.FastLaneThreads; }
            // The value is stored as given; nothing in this setter compares it with
            // MaxNumberOfProcessingThreads.
            set { _config.FastLaneThreads = value; }
        }

        [DisplayName("Fast lane threshold (in ms)")]
        [Description("Sets the time threshold (in milliseconds) below which testing tasks held in the processing queue are considered to be time-critical.  This setting is only effective when used in combination with the FastLaneThreads setting.")]
        [Category("Performance")]
        public int FastLaneThresholdInMilliseconds
        {
            get { return _config.FastLaneThresholdInMilliseconds; }
            // Plain pass-through with no event; readers pick up the new threshold the next time
            // they query the config.
            set { _config.FastLaneThresholdInMilliseconds = value; }
        }

        [DisplayName("Sliding build delay (in ms)")]
        [Description("Adds an artificial delay (in milliseconds) that NCrunch will wait before executing builds after changes are made to the solution.  This setting will degrade feedback times but can help to reduce system load, especially on large projects.")]
        [Category("Performance")]
        public int SlidingBuildDelayInMilliseconds
        {
            get { return _config.SlidingBuildDelayInMilliseconds; }
            // Plain pass-through; no event is raised, so nothing is told of the change here.
            set { _config.SlidingBuildDelayInMilliseconds = value; }
        }

        [DisplayName("Max number of processing threads")]
        [Description("Defines the maximum number of background activites to be performed by the build/execution engine concurrently.  Increasing this will greatly improve response time at the expense of additional system load.  Note that some integration tests do not handle concurrent execution particularly well.")]
        [Category("Performance")]
        public int MaxNumberOfProcessingThreads
        {
            get { return _config.MaxNumberOfProcessingThreads; }
            set
            {
                // There is no equality check, so both events fire on every assignment, even when
                // the value is unchanged. The value is written before either event, so handlers
                // see the new thread count.
                _config.MaxNumberOfProcessingThreads = value;
                // The pool-size event is published before the queue-status event.
                EventRouter.Publish(new ProcessPoolSizeChangedEvent());
                EventRouter.Publish(new ProcessingQueueWorkStatusChangedEvent());
            }
        }

        [DisplayName("Max number of test runner processes to pool")]
        [Description("Defines the maximum number of NCrunch test runner processes that are allowed to sit idle at any one time, not including processes that are required to support parallel execution.  Set this to 0 if you wish to make NCrunch more memory efficient at the expense of engine performance.")]
        [Category("Performance")]
        public int MaxTestRunnerProcessesToPool
        {
            get { return _config.MaxTestRunnerProcessesToPool; }
            set
            {
                // Unlike the thread count, only the pool-size event follows here; no queue-status
                // event is raised.
                _config.MaxTestRunnerProcessesToPool = value;
                EventRouter.Publish(new ProcessPoolSizeChangedEvent());
            }
        }

        [DisplayName("Logging verbosity")]
        [Description("Controls the level of detail when reporting logs from the build/execution engine.  A higher verbosity will provide more information at the expense of engine performance.")]
        [Category("General")]
        public LogVerbosity LogVerbosity
        {
            get { return _config.LogVerbosity; }
            // Plain pass-through with no event raised.
            set { _config.LogVerbosity = value; }
        }

        [DisplayName("Log to output window")]
        [Description("Determines whether the build/execution engine will log details to an output window in Visual Studio.  This can be a useful diagnostic tool, though heavy logging to the UI can slow down builds and test execution.")]
        [Category("General")]
        public bool LogToOutputWindow
        {
            get { return _config.LogToOutputWindow; }
            // Plain pass-through with no event raised.
            set { _config.LogToOutputWindow = value; }
        }

        [DisplayName("Capabilities of this computer")]
        [Description("Allows you to specify a list of 'capabilities' that apply to this computer.  Tests requiring a capability (using NCrunch.Framework.RequiresCapabilityAttribute) that is not provided will not be executed on this computer.  Capabilities are specified as a list of strings, with each individual capability existing on a new line.")]
        [Category("General")]
        public string[] Capabilities
        {
            // Returns the array held inside the current CapabilitySet.
            get { return _config.Capabilities.Capabilities; }
            set
            {
                // A new CapabilitySet is built from the assigned array each time, replacing the
                // old set as a whole rather than editing it.
                _config.Capabilities = new CapabilitySet(value);
                // Raised after the new set is stored, on every assignment, whether or not the list
                // changed.
                EventRouter.Publish(new ProcessingQueueWorkStatusChangedEvent());
            }
        }

        [DisplayName("CPU cores assigned to Visual Studio")]
        [Description("A comma delimited set of zero based CPU core identifiers that describe the cores Visual Studio is allowed to run on.  This can be used to balance processing resources between NCrunch and Visual Studio.")]
        [Category("Performance")]
        public string CPUCoresAssignedToVisualStudio
        {
            get { return _config.CPUCoresAssignedToVisualStudio; }
            set
            {
                // String != compares values ordinally, so "0,1" and "0, 1" count as different and
                // both trigger a re-apply.
                if (_config.CPUCoresAssignedToVisualStudio != value)
                {
                    _config.CPUCoresAssignedToVisualStudio = value;
                    // The affinitiser is resolved at set time, and affinity is re-applied to all
                    // threads only after the new core list is stored.
                    ServiceLocator.Get<IThreadAffinitiser>().ApplyProcessorAffinityToAllThreads();
                }
            }
        }

        [DisplayName("CPU cores assigned to NCrunch")]
        [Description("A comma delimited set of zero based CPU core identifiers that describe the cores NCrunch is allowed to run on.  This can be used to balance processing resources between NCrunch and Visual Studio.")]
        [Category("Performance")]
        public string CPUCoresAssignedToNCrunch
        {
            get { return _config.CPUCoresAssignedToNCrunch; }
            set
            {
                // Same rule as the Visual Studio cores: act only on a real change, store first,
                // then re-apply affinity.
                if (_config.CPUCoresAssignedToNCrunch != value)
                {
                    _config.CPUCoresAssignedToNCrunch = value;
                    ServiceLocator.Get<IThreadAffinitiser>().ApplyProcessorAffinityToAllThreads();
                }
            }
        }

        [DisplayName("Terminate test runner tasks when all test execution is complete")]
        [Description("When this setting is enabled, NCrunch will auto-terminate test runner executables when no tests are left to be executed.  While this may improve the memory-efficiency of NCrunch, it also means that pre-loaded task runner executables will be unavailable for processing of newly queued tests.")]
        [Category("Performance")]
        public bool TerminateTestRunnerTasksOnExecutionComplete
        {
            get { return _config.TerminateTestRunnerTasksOnExecutionComplete; }
            set
            {
                // Guarded, so the event fires once per real toggle and never for a same-value
                // assignment.
                if (_config.TerminateTestRunnerTasksOnExecutionComplete != value)
                {
                    _config.TerminateTestRunnerTasksOnExecutionComplete = value;
                    // The event carries the new value, so handlers do not need to read the config
                    // back.
                    EventRouter.Publish(new TestTaskTerminationSettingChangedEvent(value));
                }
            }
        }

        [DisplayName("Auto adjust clashing marker colours")]
        [Description("When set to TRUE, NCrunch will automatically reverse the brightness of any marker colour that clashes with the Visual Studio background.  This is useful for people that regularly change their VS colour scheme and want their markers to stay visible.")]
        [Category("Coverage Markers")]
        public bool AutoAdjustMarkerColors
        {
            get { return _config.AutoAdjustMarkerColors; }
            set
            {
                // There is no change check, so every assignment asks for coverage markers to be
                // refreshed.
                _config.AutoAdjustMarkerColors = value;
                EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent());
            }
        }

        [DisplayName("Marker colour for lines with no coverage")]
        [Description("Defines the color used to display inline code coverage markers that indicate lines of code with no tests covering them.")]
        [Category("Coverage Markers")]
        public Color MarkerColorNoCoverage
        {
            // Colours are stored as 32-bit ARGB integers; opaque red, for example, is stored as
            // -65536 (0xFFFF0000) and rebuilt by FromArgb. The rebuilt Color is not a named
            // colour, even if a named one was assigned.
            get { return Color.FromArgb(_config.MarkerColorNoCoverage); }
            set
            {
                // ToArgb keeps alpha as well as RGB, so a transparent marker colour is kept as
                // transparent.
                _config.MarkerColorNoCoverage = value.ToArgb();
                EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent());
            }
        }

        [DisplayName("Marker colour for lines with passing coverage")]
        [Description("Defines the color used to display inline code coverage markers that indicate lines of code with only passing tests covering them.")]
        [Category("Coverage Markers")]
        public Color MarkerColorPassingCoverage
        {
            get { return Color.FromArgb(_config.MarkerColorPassingCoverage); }
            set
            {
                // Same ARGB round trip as the no-coverage colour, followed by a coverage refresh
                // on every assignment.
                _config.MarkerColorPassingCoverage = value.ToArgb();
                EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent());
            }
        }

        [DisplayName("Marker colour for lines with failing coverage")]
        [Description("Defines the color used to display inline code coverage markers that indicate lines of code with failing tests covering them.")]
        [Category("Coverage Markers")]
        public Color MarkerColorFailingCoverage
        {
            get { return Color.FromArgb(_config.MarkerColorFailingCoverage); }
            set
            {
                // Same ARGB round trip and refresh as the other marker colours.
                _config.MarkerColorFailingCoverage = value.ToArgb();
                EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent());
            }
        }

        [DisplayName("NCrunch tool window colors")]
        [Description("Defines the colors used for all NCrunch tool windows.")]
        [Category("User Interface Settings")]
        [Editor(typeof(ToolWindowColorEditor), typeof(UITypeEditor))]
        public ToolWindowColorValues ToolWindowColors
        {
            // Constructor arguments go in the order UseVSColors, foreground, background, secondary
            // foreground, secondary background. Each read builds a new ToolWindowColorValues from
            // the five stored fields.
            get { return new ToolWindowColorValues(_config.UseVSColors, Color.FromArgb(_config.ForegroundColor), Color.FromArgb(_config.BackgroundColor), Color.FromArgb(_config.SecondaryForegroundColor), Color.FromArgb(_config.SecondaryBackgroundColor)); }
            set
            {
                // Mapping: window background to BackgroundColor, window text to ForegroundColor,
                // output text to SecondaryForegroundColor, output background to
                // SecondaryBackgroundColor.
                _config.BackgroundColor = value.ToolWindowBackgroundColor.ToArgb();
                _config.ForegroundColor = value.ToolWindowTextColor.ToArgb();
                _config.SecondaryForegroundColor = value.ToolWindowOutputTextColor.ToArgb();
                _config.SecondaryBackgroundColor = value.ToolWindowOutputBackgroundColor.ToArgb();
                _config.UseVSColors = value.UseVSColors;
                // Published once, after all five fields are written, so handlers never see a
                // partly updated colour set.
                EventRouter.Publish(new UIColorConfigurationChangedEvent());
            }
        }

        [DisplayName("Text output font")]
        [Description("Defines the font used to display text in NCrunch's output text panes.")]
        [Category("User Interface Settings")]
        [Editor(typeof(FontEditor), typeof(UITypeEditor))]
        public FontValue TextOutputFont
        {
            // Each read builds a new Font from the three stored parts, so the grid receives a
            // fresh object every time.
            get { return new FontValue(new Font(_config.TextOutputFontName, _config.TextOutputFontSize, _config.TextOutputFontStyle)); }
            set
            {
                // The assigned font is split into name, size and style; other Font details, such
                // as the unit or GdiCharSet, are not stored.
                _config.TextOutputFontName = value.Font.Name;
                _config.TextOutputFontSize = value.Font.Size;
                _config.TextOutputFontStyle = value.Font.Style;
                // Raised once, after name, size and style are all stored, so handlers see a
                // consistent font.
                EventRouter.Publish(new UIFontConfigurationChangedEvent());
            }
        }
    }
}
