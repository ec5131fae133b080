/*
 * Declares the client's option catalogue as a single class of public readonly fields. Each field
 * holds a NonComponentSetting or ComponentSetting built in its field initializer from an id
 * string, an optional display name, category and tooltip, a current and a previous SettingKind, an
 * optional change handler instance and a default value. The class has no methods, so all of its
 * work happens in these initializers, which run in textual order every time a ClientSettings is
 * constructed. Public string constants expose seven of the ids. Two static collections hold an id
 * that no field here declares and a pair of id strings whose second value the CPU-cores-for-IDE
 * field uses.
 */
namespace nCrunch.Client.Settings
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;
    using nCrunch.Client.Settings.ChangeHandlers;
    using nCrunch.Client.UI;
    using nCrunch.Client.UI.RuntimeDataInspection.LogSummary;
    using nCrunch.Common.IO;
    using nCrunch.Common.Settings;
    using nCrunch.Compiler;
    using nCrunch.Core;
    using nCrunch.Core.Configuration;
    using nCrunch.Core.Grid;
    using nCrunch.Core.Settings;

    /// <summary>
    /// Plain holder class: a caller reaches a setting through the matching field of one
    /// ClientSettings instance. Every instance field is readonly, so the setting object behind each
    /// field is fixed once construction finishes. Because these are instance initializers, each new
    /// ClientSettings builds its own setting objects, default arrays and change handler instances
    /// rather than sharing them. Only RemovedSettings and RenamedSettings are static and created
    /// once per type.
    /// </summary>
    public class ClientSettings
    {
        /// <summary>
        /// Seven ids are lifted into public constants so other code can name these keys without a
        /// ClientSettings instance, and the matching field initializers below use the constant
        /// rather than repeating the literal. Being const, the values are copied into any assembly
        /// that references them at compile time, so changing one means rebuilding those assemblies
        /// or they keep the old string.
        /// </summary>
        public const string PipelineOptimisationPriorityId = "PipelineOptimisationPriority";
        public const string FastLaneThreadsId = "FastLaneThreads";
        public const string AlignOutOfDateStatusWithImpactStatusId = "AlignOutOfDateStatusWithImpactStatus";
        public const string LogToOutputWindowId = "LogToOutputWindow";
        public const string ExtractCoverageReportStructureId = "ExtractCoverageReportStructure";
        public const string GridMaxReconnectionAttemptsId = "GridMaxReconnectionAttempts";
        /// <summary>
        /// The constant's name ends in Colors but its value is the singular "EngineModeColor",
        /// which also matches the name of the field that uses it. Code that looks a setting up by
        /// id must use this exact string.
        /// </summary>
        public const string EngineModeColorsId = "EngineModeColor";

        #region System Settings

        /// <summary>
        /// This first group passes only an id, two kinds and a default, so it carries no display
        /// name, category or tooltip. SystemConfigured is kept with SettingKind.Single, while the
        /// two flags below use MultipleWithPerimeter for both kinds.
        /// </summary>
        public readonly NonComponentSetting<bool> SystemConfigured = new("SystemConfigured", now: SettingKind.Single, previously: SettingKind.Single, defaultValue: false);
        public readonly NonComponentSetting<bool> SolutionConfigured = new("SolutionConfigured", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: false);
        public readonly NonComponentSetting<bool> RdiConfigured = new("RdiConfigured", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: false);
        /// <summary>
        /// Defaults to true. Like its neighbours it has no display text, which sets it apart from
        /// the labelled settings that follow.
        /// </summary>
        public readonly NonComponentSetting<bool> UseSimplifiedSettingsWhereAvailable = new("UseSimplifiedSettingsWhereAvailable", now: SettingKind.Single, previously: SettingKind.Single, defaultValue: true);

        /// <summary>
        /// The first setting that supplies display name, category and tooltip positionally after
        /// the id. The same argument order, with kinds and default as named arguments, is used by
        /// every labelled declaration below.
        /// </summary>
        public readonly NonComponentSetting<bool> CheckForUpdates = new("CheckForUpdates", "Check for updates", "General", now: SettingKind.Single, previously: SettingKind.Single, defaultValue: true,
                    tooltip: @"When set to TRUE, NCrunch will automatically check for newer available versions.");

        /// <summary>
        /// Unsigned, so a negative timeout cannot be stored, and the tooltip gives 0 the meaning
        /// "never close". The default of 720 minutes equals 12 hours (720 / 60). Its current kind,
        /// MultipleWithSoftInheritance, differs from its previous kind, Single.
        /// </summary>
        public readonly NonComponentSetting<uint> McpSessionIdleTimeoutInMinutes = new("McpSessionIdleTimeoutInMinutes", "MCP session idle timeout (in minutes)", "General", now: SettingKind.MultipleWithSoftInheritance, previously: SettingKind.Single, defaultValue: 720,
                    tooltip: @"MCP standalone only. Closes MCP engine sessions after this many minutes without session tool calls or build/test activity. Set to 0 to disable automatic closure.");

        /// <summary>
        /// No defaultValue argument is passed here, so the constructor's own default for that
        /// parameter applies. Per the tooltip the value may be absolute as well as relative to the
        /// solution directory, despite the field name. Changes go through
        /// ProjectConfigStoragePathChangeHandler.
        /// </summary>
        public readonly NonComponentSetting<string> ProjectConfigStoragePathRelativeToSolutionDir = new("ProjectConfigStoragePathRelativeToSolutionDir", "Project config file storage path", "General", now: SettingKind.MultipleWithSoftInheritance, previously: SettingKind.MultipleWithPerimeter, changeHandler: new ProjectConfigStoragePathChangeHandler(),
            tooltip: @"Defines the path of a directory used to store NCrunch project configuration files.  This can be either an absolute path or a path relative to the solution directory.");

        /// <summary>
        /// Uses the public ExtractCoverageReportStructureId constant as its id, with no display
        /// text and a false default. Current kind MultipleWithSoftInheritance, previous kind
        /// MultipleWithPerimeter.
        /// </summary>
        public readonly NonComponentSetting<bool> ExtractCoverageReportStructure = new(ExtractCoverageReportStructureId, now: SettingKind.MultipleWithSoftInheritance, previously: SettingKind.MultipleWithPerimeter, defaultValue: false);

        /// <summary>
        /// The default is a fresh empty CustomVariable array, built again for each ClientSettings
        /// instance. Its current kind is SingleTeamSetting, while its previous kind is Single.
        /// </summary>
        public readonly NonComponentSetting<CustomVariable[]> CustomEnvironmentVariables = new("CustomEnvironmentVariables", "Custom environment variables", "General", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single, defaultValue: new CustomVariable[0],
            tooltip: @"Specifies environment variable values that exist in all build and test runner processes used by NCrunch.  These variables are also present on grid nodes processing on behalf of this client, allowing them to be used for user-specific behaviour while processing over a grid.");

        #endregion

        #region Performance
        /// <summary>
        /// Region names have no effect on compiled code. This "Performance" region holds settings
        /// whose category argument is "Filters" or "General", and a second region with the same
        /// name appears further down. The category string passed to the constructor, not the
        /// region, is the grouping value each setting carries. The default is a new Nodes.True
        /// selector node, one per instance. The name is qualified from Client because lookup from
        /// nCrunch.Client.Settings reaches nCrunch.Client through the enclosing namespaces.
        /// </summary>
        public readonly NonComponentSetting<Client.Model.TestSelectorExpressions.SelectorNode> TestFilter = new("TestFilter", "Tests to execute on this machine", "Filters", now: SettingKind.MultipleWithInheritance, previously: SettingKind.Single,
                defaultValue: new Client.Model.TestSelectorExpressions.Nodes.True(),
                tooltip: @"Lets you specify a custom filter to choose which tests are allowed to be executed on this machine.");

        /// <summary>
        /// Id comes from LogToOutputWindowId. Defaults to false; the tooltip warns that heavy
        /// logging slows builds and tests.
        /// </summary>
        public readonly NonComponentSetting<bool> LogToOutputWindow = new(LogToOutputWindowId, "Log to output window", "General", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single, defaultValue: false,
            tooltip: @"Determines whether the build/execution engine will log details to the trace system in your IDE.  This can be a useful diagnostic tool, though heavy logging to the UI can slow down builds and test execution.");

        /// <summary>
        /// The id string is "ImpactDetection", not the field name. "ImpactDetectionMode" is listed
        /// in RemovedSettings below, so renaming this id to match the field would put it on that
        /// list. The enum value is fully qualified so it names the enum type rather than this
        /// same-named field. The default is CompareIL, one of the two modes the tooltip names, and
        /// changes go through EngineResetChangeHandler.
        /// </summary>
        public readonly NonComponentSetting<Client.Model.ImpactDetection.ImpactDetectionMode> ImpactDetectionMode = new("ImpactDetection", "Impact detection mode", "Performance", now: SettingKind.MultipleWithSoftInheritance, previously: SettingKind.Single,
            changeHandler: new EngineResetChangeHandler(),
            defaultValue: Client.Model.ImpactDetection.ImpactDetectionMode.CompareIL,
            tooltip: @"Controls the method used by NCrunch to detect impacted tests.  'WatchText' will give marginally improved engine performance, while 'CompareIL' will give the best accuracy.");

        /// <summary>
        /// The default comes from a method call, not a constant, so CalculateDefaultHostingStrategy
        /// runs once per ClientSettings construction, at this point in initializer order. This is
        /// one of the few labelled settings that stays Single in both kinds, and it has its own
        /// EngineHostingStrategyChangeHandler.
        /// </summary>
        public readonly NonComponentSetting<Client.EngineHosting.EngineHostingStrategy> EngineHostingStrategy = new("EngineHostingStrategy", "Engine hosting strategy", "Performance", now: SettingKind.Single, previously: SettingKind.Single,
            changeHandler: new EngineHostingStrategyChangeHandler(),
            defaultValue: DefaultEngineHostingStrategyCalculator.CalculateDefaultHostingStrategy(),
            tooltip: @"Controls where the NCrunch engine is hosted.  This can be done inside the IDE process, or as a separate .EXE with its own memory space.  Hosting the engine outside the IDE is generally recommended for better responsiveness and stability.");

        /// <summary>
        /// Id comes from PipelineOptimisationPriorityId. The enum default is written with its full
        /// namespace so it refers to the PipelineOptimisationPriority type, not this field of the
        /// same name. Responsiveness is the default, and the tooltip contrasts it with Throughput.
        /// </summary>
        public readonly NonComponentSetting<PipelineOptimisationPriority> PipelineOptimisationPriority = new(PipelineOptimisationPriorityId, "Pipeline optimisation priority", "Performance", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            defaultValue: nCrunch.Client.Settings.PipelineOptimisationPriority.Responsiveness,
            tooltip: @"Controls how NCrunch should optimise the test pipeline.  Optimising for Responsiveness will assign higher priority to tests that are impacted or execute quicker to try and surface failing tests earlier.  Optimising for Throughput will assign higher priority to tests that run for longer to clear the queue faster.");

        /// <summary>
        /// The field name ends in "Ide", but the id is "CPUCoresAssignedToIDE", which is the exact
        /// target value in RenamedSettings. Dictionary lookups with the default comparer are case
        /// sensitive, so the two strings must stay identical. The default is computed by a
        /// CPUCoreAssignment static method on each construction.
        /// </summary>
        public readonly NonComponentSetting<CPUCoreAssignment> CPUCoresAssignedToIde = new("CPUCoresAssignedToIDE", "CPU cores assigned to IDE", "Performance", now: SettingKind.Single, previously: SettingKind.Single,
            changeHandler: new EngineResetChangeHandler(),
            defaultValue: CPUCoreAssignment.GetDefaultUICoreDescriptor(),
            tooltip: @"A comma delimited set of zero based CPU core identifiers that describe the cores the IDE is allowed to run on.  This can be used to balance processing resources between NCrunch and the IDE.");

        /// <summary>
        /// The NCrunch counterpart of the IDE core set above: same type, same kinds and same
        /// EngineResetChangeHandler, but with its own default from GetDefaultCrunchCoreDescriptor.
        /// Per the tooltip, both hold comma-delimited zero-based core ids.
        /// </summary>
        public readonly NonComponentSetting<CPUCoreAssignment> CPUCoresAssignedToNCrunch = new("CPUCoresAssignedToNCrunch", "CPU cores assigned to NCrunch", "Performance", now: SettingKind.Single, previously: SettingKind.Single,
            changeHandler: new EngineResetChangeHandler(),
            defaultValue: CPUCoreAssignment.GetDefaultCrunchCoreDescriptor(),
            tooltip: @"A comma delimited set of zero based CPU core identifiers that describe the cores NCrunch is allowed to run on.  This can be used to balance processing resources between NCrunch and the IDE.");

        #endregion

        #region Coverage Markers
        /// <summary>
        /// Defaults to true. Like every setting in this coverage-marker block that has a handler,
        /// changes route through a new CodeCoverageUpdateChangeHandler instance.
        /// </summary>
        public readonly NonComponentSetting<bool> AutoAdjustMarkerColors = new("AutoAdjustMarkerColors", "Auto adjust clashing marker colours", "Coverage Markers", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single, changeHandler: new CodeCoverageUpdateChangeHandler(), defaultValue: true,
            tooltip: @"When set to TRUE, NCrunch will automatically reverse the brightness of any marker colour that clashes with the IDE background.  This is useful for people that regularly change their VS colour scheme and want their markers to stay visible.");

        /// <summary>
        /// Start of four marker colours (no coverage, slower lines, passing, failing). They share
        /// kinds and handler type and differ only in id, label, tooltip and LightweightColor.Colors
        /// default.
        /// </summary>
        public readonly NonComponentSetting<LightweightColor> MarkerColorNoCoverage = new("MarkerColorNoCoverage", "Marker colour for lines with no coverage", "Coverage Markers", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new CodeCoverageUpdateChangeHandler(),
            defaultValue: LightweightColor.Colors.Black,
            tooltip: @"Defines the colour used to display inline code coverage markers that indicate lines of code with no tests covering them.");

        public readonly NonComponentSetting<LightweightColor> MarkerColorPoorPerformance = new("MarkerColorPoorPerformance", "Marker colour for lines with a slower execution time", "Coverage Markers", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new CodeCoverageUpdateChangeHandler(),
            defaultValue: LightweightColor.Colors.LightYellow,
            tooltip: @"Defines the colour used to indicate lines of code that execute slower relative to other lines.");

        public readonly NonComponentSetting<LightweightColor> MarkerColorPassingCoverage = new("MarkerColorPassingCoverage", "Marker colour for lines with passing coverage", "Coverage Markers", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new CodeCoverageUpdateChangeHandler(),
            defaultValue: LightweightColor.Colors.PureGreen,
            tooltip: @"Defines the colour used to display inline code coverage markers that indicate lines of code with only passing tests covering them.");

        public readonly NonComponentSetting<LightweightColor> MarkerColorFailingCoverage = new("MarkerColorFailingCoverage", "Marker colour for lines with failing coverage", "Coverage Markers", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new CodeCoverageUpdateChangeHandler(),
            defaultValue: LightweightColor.Colors.Red,
            tooltip: @"Defines the colour used to display inline code coverage markers that indicate lines of code with failing tests covering them.");

        /// <summary>
        /// Holds warning identifiers as a string array that starts empty. It has no display text
        /// and no handler. Its component-level counterpart is HiddenComponentWarnings below.
        /// </summary>
        public readonly NonComponentSetting<string[]> HiddenGlobalWarnings = new("HiddenGlobalWarnings", now: SettingKind.Single, previously: SettingKind.Single, defaultValue: new string[0]);

        #endregion

        #region User Interface Settings
        /// <summary>
        /// Defaults to false. The tooltip describes the ALT+U key that this setting turns off.
        /// </summary>
        public readonly NonComponentSetting<bool> DisableGlobalHotKey = new("DisableGlobalHotKey", "Disable global hot key", "User Interface Settings", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single, defaultValue: false,
            tooltip: @"Under Visual Studio 2019+ there is a custom hot key to open the NCrunch menu, this is to replace the shortcut that was available in previous versions of Visual Studio. The ALT+U shortcut can be disabled by setting this to TRUE.");

        /// <summary>
        /// The only declaration here whose previous kind is SingleWithSettingMigrationExtension. It
        /// sits in the user interface region but passes "General" as its category. Its id comes
        /// from the EngineModeColorsId constant.
        /// </summary>
        public readonly NonComponentSetting<LightweightColor> EngineModeColor = new(ClientSettings.EngineModeColorsId, "Engine mode colour", "General", now: SettingKind.SingleTeamSetting, previously: SettingKind.SingleWithSettingMigrationExtension, defaultValue: LightweightColor.Colors.Gray,
            tooltip: @"Defines the colour used for the engine mode icon in the Tests Window.");

        /// <summary>
        /// The default is built from four explicit byte components rather than a named colour. It
        /// has no change handler, unlike the coverage marker colours that share its "Coverage
        /// Markers" category.
        /// </summary>
        public readonly NonComponentSetting<LightweightColor> RdiHighlightColor = new("RdiHighlightColor", "RDI colour for highlighted elements", "Coverage Markers", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single, defaultValue: new LightweightColor(255, 255, 0, 255),
            tooltip: @"Defines the colour used to display the highlighted elements inside RDI code overlays");

        /// <summary>
        /// One composite value holds a flag and four colours for tool windows. Its default is built
        /// inline here, and changes go through UIColorConfigurationChangeHandler.
        /// </summary>
        public readonly NonComponentSetting<ToolWindowColorValues> ToolWindowColors = new("ToolWindowColors", "Tool window colours", "User Interface Settings", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new UIColorConfigurationChangeHandler(),
            defaultValue: new ToolWindowColorValues(true, LightweightColor.Colors.Black, LightweightColor.Colors.White, LightweightColor.Colors.Black, new LightweightColor(255, 224, 224, 224)),
            tooltip: @"Defines the colours used for NCrunch tool windows in the IDE.");

        /// <summary>
        /// The default font is Courier New at 8.25 in FontStyle.Regular from System.Drawing,
        /// wrapped in LightweightFont. Changes go through UIFontConfigurationChangeHandler.
        /// </summary>
        public readonly NonComponentSetting<LightweightFont> TextOutputFont = new("TextOutputFont", "Text output font", "User Interface Settings", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new UIFontConfigurationChangeHandler(),
            defaultValue: new LightweightFont("Courier New", 8.25f, FontStyle.Regular),
            tooltip: @"Defines the font used to display text in NCrunch's output text panes.");

        /// <summary>
        /// Default marker shape is HorizontalLineMarkersWithSavesFromStart, and changes trigger
        /// CodeCoverageUpdateChangeHandler like the marker colours.
        /// </summary>
        public readonly NonComponentSetting<AvailableCoverageMarkerStyle> CoverageMarkerStyle = new("CoverageMarkerStyle", "Coverage marker style", "Coverage Markers", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new CodeCoverageUpdateChangeHandler(), defaultValue: AvailableCoverageMarkerStyle.HorizontalLineMarkersWithSavesFromStart,
            tooltip: @"Defines the shape used to show coverage information inline in the code editor window");

        /// <summary>
        /// Unsigned with a default of 100. Per the tooltip, lowering it makes lines with shorter
        /// execution times more visible in the markers.
        /// </summary>
        public readonly NonComponentSetting<uint> MarkerPerformanceDisplaySensitivity = new("MarkerPerformanceDisplaySensitivity", "Marker performance display sensitivity", "Coverage Markers", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new CodeCoverageUpdateChangeHandler(), defaultValue: 100,
            tooltip: @"Used to control how sensitive the coverage markers are to the performance of individual lines of code.  Setting this value lower will increase the visibility of lines with a lower execution time.  You can use this to tune the performance display to help you identify bottlenecks relative to 'normal' execution times within your solutions.");


        /// <summary>
        /// Selects the aggregation used for the performance shading in markers, defaulting to
        /// Average. The type is qualified from Client for the same namespace-lookup reason as the
        /// selector settings.
        /// </summary>
        public readonly NonComponentSetting<Client.Model.CodeCoverage.UI.PerformanceAggregationType> MarkerPerformanceAggregationType = new("MarkerPerformanceAggregationType", "Marker performance aggregation type", "Coverage Markers", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new CodeCoverageUpdateChangeHandler(), defaultValue: Client.Model.CodeCoverage.UI.PerformanceAggregationType.Average,
            tooltip: @"Defines the aggregation function used when calculating the colour saturation of the performance indicators inside the inline coverage markers.");

        /// <summary>
        /// Start of thirteen spinner colour settings, running to SpinnerTestTaskSpinnerColor. They
        /// share the "Spinner Colours" category, SingleTeamSetting and Single kinds, and a fresh
        /// StatusIconRefreshChangeHandler each. They differ in id, labels and default colour.
        /// </summary>
        public readonly NonComponentSetting<LightweightColor> SpinnerInnerCircleColor = new("SpinnerInnerCircleColor", "Inner circle colour", "Spinner Colours", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new StatusIconRefreshChangeHandler(), defaultValue: LightweightColor.Colors.White,
            tooltip: @"Defines the colour used for the inner circle of the corner spinner.");

        public readonly NonComponentSetting<LightweightColor> SpinnerBuildFailureCircleColor = new("SpinnerBuildFailureCircleColor", "Outer circle colour on build failure", "Spinner Colours", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new StatusIconRefreshChangeHandler(), defaultValue: LightweightColor.Colors.DarkOrange,
            tooltip: @"Defines the colour used for the outer circle of the corner spinner when a build failure exists.");

        public readonly NonComponentSetting<LightweightColor> SpinnerTestFailureCircleColor = new("SpinnerTestFailureCircleColor", "Outer circle colour on test failure", "Spinner Colours", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new StatusIconRefreshChangeHandler(), defaultValue: LightweightColor.Colors.Red,
            tooltip: @"Defines the colour used for the outer circle of the corner spinner when a test failure exists.");

        public readonly NonComponentSetting<LightweightColor> SpinnerInitialisingCircleColor = new("SpinnerInitialisingCircleColor", "Outer circle colour while initialising", "Spinner Colours", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new StatusIconRefreshChangeHandler(), defaultValue: LightweightColor.Colors.Blue,
            tooltip: @"Defines the colour used for the outer circle of the corner spinner while NCrunch is initialising.");

        public readonly NonComponentSetting<LightweightColor> SpinnerNormalCircleColor = new("SpinnerNormalCircleColor", "Outer circle colour when no failures exist", "Spinner Colours", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new StatusIconRefreshChangeHandler(), defaultValue: LightweightColor.Colors.Green,
            tooltip: @"Defines the colour used for the outer circle of the corner spinner when no failures exist.");

        public readonly NonComponentSetting<LightweightColor> SpinnerNormalTextColor = new("SpinnerNormalTextColor", "Text colour", "Spinner Colours", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new StatusIconRefreshChangeHandler(), defaultValue: LightweightColor.Colors.Blue,
            tooltip: @"Defines the default colour used for the text inside the corner spinner.");

        public readonly NonComponentSetting<LightweightColor> SpinnerFailingTestsTextColor = new("SpinnerFailingTestsTextColor", "Text colour when tests are failing", "Spinner Colours", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new StatusIconRefreshChangeHandler(), defaultValue: LightweightColor.Colors.Red,
            tooltip: @"Defines the colour used for text inside the corner spinner when failing tests exist.");

        public readonly NonComponentSetting<LightweightColor> SpinnerRecentlyFailingTestsTextColor = new("SpinnerRecentlyFailingTestsTextColor", "Text colour when a build has recently failed", "Spinner Colours", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new StatusIconRefreshChangeHandler(), defaultValue: LightweightColor.Colors.FadedBlack,
            tooltip: @"Defines the colour used for text inside the corner spinner when a build has recently failed.");

        public readonly NonComponentSetting<LightweightColor> SpinnerFailingBuildTextColor = new("SpinnerFailingBuildTextColor", "Text colour when a build has failed", "Spinner Colours", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new StatusIconRefreshChangeHandler(), defaultValue: LightweightColor.Colors.Black,
            tooltip: @"Defines the colour used for text inside the corner spinner when a build has failed.");

        public readonly NonComponentSetting<LightweightColor> SpinnerRecentlyFailingBuildTextColor = new("SpinnerRecentlyFailingBuildTextColor", "Text colour when tests have recently failed", "Spinner Colours", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new StatusIconRefreshChangeHandler(), defaultValue: LightweightColor.Colors.FadedBlack,
            tooltip: @"Defines the colour used for text inside the corner spinner when tests have recently failed.");

        public readonly NonComponentSetting<LightweightColor> SpinnerTestsQueuedTextColor = new("SpinnerTestsQueuedTextColor", "Text colour when tests are queued", "Spinner Colours", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new StatusIconRefreshChangeHandler(), defaultValue: LightweightColor.Colors.DarkGreen,
            tooltip: @"Defines the colour used for text inside the corner spinner when tests are queued for execution.");

        /// <summary>
        /// The three orbiter colours (build, analysis, test) all default to White and differ only
        /// in id and text.
        /// </summary>
        public readonly NonComponentSetting<LightweightColor> SpinnerBuildTaskSpinnerColor = new("SpinnerBuildTaskSpinnerColor", "Orbiter colour for build tasks", "Spinner Colours", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new StatusIconRefreshChangeHandler(), defaultValue: LightweightColor.Colors.White,
            tooltip: @"Defines the colour used for any orbiter representing a build task on the corner spinner.");

        public readonly NonComponentSetting<LightweightColor> SpinnerAnalysisTaskSpinnerColor = new("SpinnerAnalysisTaskSpinnerColor", "Orbiter colour for analysis tasks", "Spinner Colours", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new StatusIconRefreshChangeHandler(), defaultValue: LightweightColor.Colors.White,
            tooltip: @"Defines the colour used for any orbiter representing an analysis task on the corner spinner.");

        public readonly NonComponentSetting<LightweightColor> SpinnerTestTaskSpinnerColor = new("SpinnerTestTaskSpinnerColor", "Orbiter colour for test tasks", "Spinner Colours", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single,
            changeHandler: new StatusIconRefreshChangeHandler(), defaultValue: LightweightColor.Colors.White,
            tooltip: @"Defines the colour used for any orbiter representing an test task on the corner spinner.");

        /// <summary>
        /// The previous kind here is Multiple, while the current kind is MultipleWithPerimeter.
        /// Changes go through MetricsExclusionsUpdateChangeHandler, and the default is a new empty
        /// MetricsExclusions.
        /// </summary>
        public readonly NonComponentSetting<MetricsExclusions> MetricsExclusionList = new("MetricsExclusionList", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.Multiple, changeHandler: new MetricsExclusionsUpdateChangeHandler(), defaultValue: new MetricsExclusions());

        /// <summary>
        /// Grid server lists are held twice. The solution list uses MultipleWithPerimeter and the
        /// computer list uses Single for both kinds. Both start as empty arrays and have no
        /// handler.
        /// </summary>
        public readonly NonComponentSetting<GridServerReference[]> GridServerReferencesForSolution = new("GridServerReferencesForSolution", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: new GridServerReference[0]);
        public readonly NonComponentSetting<GridServerReference[]> GridServerReferencesForComputer = new("GridServerReferencesForComputer", now: SettingKind.Single, previously: SettingKind.Single, defaultValue: new GridServerReference[0]);

        #endregion

        #region Performance
        /// <summary>
        /// Second "Performance" region, which again holds mostly "General" settings. This
        /// solution-wide list shares its display label with the component-level
        /// AdditionalFilesToIncludeForProject, and only the id and setting class tell them apart.
        /// Per the tooltip, its wildcards are resolved against the .sln path.
        /// </summary>
        public readonly NonComponentSetting<AdditionalFilesToInclude> AdditionalFilesToIncludeForSolution = new("AdditionalFilesToIncludeForSolution", "Additional files to include", "General", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter,
                changeHandler: new EngineResetChangeHandler(),
                defaultValue: new AdditionalFilesToInclude(new string[0]),
                tooltip: @"Specifies a series of wildcard expressions identifying files to include in the workspace for every project in this solution, relative to the solution (.sln) file path.  Directory structures can be included recursively using **.*, for example: ..\Includes\**.*");

        /// <summary>
        /// A separate wrapper type from AdditionalFilesToInclude, though both are built from a
        /// string array and start empty. Both trigger EngineResetChangeHandler.
        /// </summary>
        public readonly NonComponentSetting<AdditionalFilesToIncludeForGridProcessing> AdditionalFilesForGridProcessing = new("AdditionalFilesForGridProcessing", "Additional files for grid processing", "General", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter,
                changeHandler: new EngineResetChangeHandler(),
                defaultValue: new AdditionalFilesToIncludeForGridProcessing(new string[0]),
                tooltip: @"Specifies a series of wildcard expressions identifying bulk resource files that need to exist on grid nodes for builds/tests to work correctly, relative to the solution (.sln) file path.  This setting is only useful if you are replicating large resource files across an NCrunch grid.  For other situations, please use 'Additional files to include'.");

        /// <summary>
        /// Defaults to false. Its previous kind, MultipleWithPerimeter, differs from its current
        /// SingleTeamSetting. WizardAllowParallelTestExecution near the end is a separate setting
        /// with its own id.
        /// </summary>
        public readonly NonComponentSetting<bool> AllowParallelTestExecution = new("AllowParallelTestExecution", "Allow parallel test execution", "General", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithPerimeter, defaultValue: false,
                tooltip: @"Set to TRUE if NCrunch is allowed to run tests in parallel across multiple processes.  NCrunch will never run tests in parallel within the same process.");

        /// <summary>
        /// Defaults to false, and changes reset through EngineResetChangeHandler.
        /// </summary>
        public readonly NonComponentSetting<bool> InferProjectReferencesUsingAssemblyNames = new("InferProjectReferencesUsingAssemblyNames", "Infer project references using assembly names", "General", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter,
                changeHandler: new EngineResetChangeHandler(),
                defaultValue: false,
                tooltip: @"Set to TRUE if NCrunch should consider assembly references to DLLs under the name of projects in this solution to be project references.  This can be used to work with unconventional build configurations that do not specify project references correctly.");

        /// <summary>
        /// Defaults to true and has no change handler, unlike the parallel-execution flag above it.
        /// It keeps MultipleWithPerimeter for both kinds.
        /// </summary>
        public readonly NonComponentSetting<bool> AllowTestsToRunInParallelWithThemselves = new("AllowTestsToRunInParallelWithThemselves", "Allow tests to run in parallel with themselves", "General", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: true,
                tooltip: @"Set to TRUE if NCrunch is allowed to run tests concurrently with themselves while processing this solution.");

        /// <summary>
        /// Id comes from FastLaneThreadsId. The default of 0 reserves no fast-lane threads. The
        /// tooltip requires the value to stay below the maximum processing thread count, and the
        /// declaration itself passes no bound.
        /// </summary>
        public readonly NonComponentSetting<uint> FastLaneThreads = new(FastLaneThreadsId, "Fast lane threads", "Performance", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single, defaultValue: 0,
                tooltip: @"Sets the number of background processing threads that will be reserved for picking up time-critical tasks that are held in NCrunch's processing queue.  This number must always be lower than the 'Max Number Of Processing Threads' setting.");

        /// <summary>
        /// The default is written as 10 * 1000, giving 10000 ms, or 10 seconds. The tooltip
        /// describes queued tasks under this threshold as eligible for fast-lane threads.
        /// </summary>
        public readonly NonComponentSetting<uint> FastLaneThresholdInMilliseconds = new("FastLaneThresholdInMilliseconds", "Fast lane threshold (in ms)", "Performance", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single, defaultValue: 10 * 1000,
                tooltip: @"Sets the threshold (in milliseconds) below which tasks in NCrunch's processing queue may be picked up by fast lane threads.");

        /// <summary>
        /// Defaults to 0 ms, which adds no wait before builds. Being uint, it cannot hold a
        /// negative delay.
        /// </summary>
        public readonly NonComponentSetting<uint> SlidingBuildDelayInMilliseconds = new("SlidingBuildDelayInMilliseconds", "Sliding build delay (in ms)", "Performance", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single, defaultValue: 0,
                tooltip: @"Adds an artificial delay (in milliseconds) that NCrunch will wait before executing builds after changes are made to the solution.  This setting will degrade feedback times but can help to reduce system load, especially on large projects.");

        /// <summary>
        /// Defaults to 10 seconds. The tooltip gives 0 the meaning of disabling automatic
        /// reconnect, so 0 here is a mode switch rather than "reconnect immediately".
        /// </summary>
        public readonly NonComponentSetting<uint> GridReconnectionDelayInSeconds = new("GridReconnectionDelayInSeconds", "Grid reconnection delay (in seconds)", "Distributed Processing", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single, defaultValue: 10,
                tooltip: @"Specifies the number of seconds to wait before trying to reconnect to a grid server after the connection is lost.  Set this to 0 to disable automatic reconnect.");

        /// <summary>
        /// Id comes from GridMaxReconnectionAttemptsId. 0 means no cap per the tooltip, so with
        /// both defaults the tooltips describe a 10-second wait and unlimited attempts.
        /// </summary>
        public readonly NonComponentSetting<uint> GridMaxReconnectionAttempts = new(ClientSettings.GridMaxReconnectionAttemptsId, "Grid maximum reconnection attempts", "Distributed Processing", now: SettingKind.SingleTeamSetting, previously: SettingKind.Single, defaultValue: 0,
                tooltip: @"Specifies the number of reconnection attempts to a grid node.  Set this to 0 to retry indefinitely.");

        /// <summary>
        /// Defaults to true. The tooltip ties the value to whether ignored tests go in the shared
        /// or the user solution settings file. Changes go through SharedIgnoredTestsChangeHandler.
        /// </summary>
        public readonly NonComponentSetting<bool> ShareTestsIgnoredByNCrunch = new("ShareTestsIgnoredByNCrunch", "Share tests ignored by NCrunch", "Team Settings", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithPerimeter, defaultValue: true,
                changeHandler: new SharedIgnoredTestsChangeHandler(),
                tooltip: @"Set to TRUE if NCrunch should store tests ignored in the Tests Window inside the shared NCrunch solution settings file.  When set to FALSE, NCrunch will store ignored tests in the user NCrunch solution settings file.");

        /// <summary>
        /// The metrics counterpart of the ignored-tests flag above. Its
        /// SharedMetricsExcludedChangeHandler type is also used by
        /// ShareHotspotComponentsExcludedByNCrunch.
        /// </summary>
        public readonly NonComponentSetting<bool> ShareMetricsExcludedByNCrunch = new("ShareMetricsExcludedByNCrunch", "Share metrics excluded by NCrunch", "Team Settings", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithPerimeter, defaultValue: true,
                changeHandler: new SharedMetricsExcludedChangeHandler(),
                tooltip: @"Set to TRUE if NCrunch should store metrics excluded in the Metrics Window inside the shared NCrunch solution settings file.  When set to FALSE, NCrunch will store excluded metrics in the user NCrunch solution settings file.");

        /// <summary>
        /// Three selector settings (this one, coverage and metrics) each default to a new
        /// Nodes.True node. Each raises its own event type through EventRaisingChangeHandler, with
        /// the generic argument choosing which event is raised.
        /// </summary>
        public readonly NonComponentSetting<Client.Model.TestSelectorExpressions.SelectorNode> TestsToExecuteAutomatically = new("TestsToExecuteAutomatically", "Tests to execute automatically", "Filters", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithPerimeter,
                defaultValue: new Client.Model.TestSelectorExpressions.Nodes.True(),
                changeHandler: new EventRaisingChangeHandler<TestsToExecuteAutomaticallySettingChangedEvent>(),
                tooltip: @"Specifies a condition that every test must pass in order to be executed automatically by the engine.  Tests that do not pass this condition can still be executed manually.");

        /// <summary>
        /// Per the tooltip, this filter only hides coverage inline and does not stop it being
        /// recorded. It raises ShowCoverageForTestsChangedEvent on change.
        /// </summary>
        public readonly NonComponentSetting<Client.Model.TestSelectorExpressions.SelectorNode> ShowCoverageForTests = new("ShowCoverageForTests", "Show coverage for tests", "Filters", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithPerimeter,
                defaultValue: new Client.Model.TestSelectorExpressions.Nodes.True(),
                changeHandler: new EventRaisingChangeHandler<ShowCoverageForTestsChangedEvent>(),
                tooltip: @"Specifies a condition that every test must pass in order to have its code coverage data shown inline in the UI.  Tests that do not pass this condition will still have coverage data recorded but it will be invisible in the code editor.");

        /// <summary>
        /// Same pattern as the coverage filter, raising ShowMetricsForTestsChangedEvent.
        /// </summary>
        public readonly NonComponentSetting<Client.Model.TestSelectorExpressions.SelectorNode> ShowMetricsForTests = new("ShowMetricsForTests", "Show metrics for tests", "Filters", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithPerimeter,
                defaultValue: new Client.Model.TestSelectorExpressions.Nodes.True(),
                changeHandler: new EventRaisingChangeHandler<ShowMetricsForTestsChangedEvent>(),
                tooltip: @"Specifies a condition that every test must pass in order to have its metrics shown in the NCrunch Metrics Window.");

        /// <summary>
        /// Defaults to false and has no change handler.
        /// </summary>
        public readonly NonComponentSetting<bool> AutoPinNewTests = new("AutoPinNewTests", "Automatically pin newly discovered tests", "General", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithPerimeter, defaultValue: false,
                tooltip: @"Set to TRUE if NCrunch is to automatically pin newly discovered tests to the Tests Window.");

        /// <summary>
        /// Id comes from AlignOutOfDateStatusWithImpactStatusId. Defaults to false, and changes go
        /// through a handler dedicated to this setting.
        /// </summary>
        public readonly NonComponentSetting<bool> AlignOutOfDateStatusWithImpactStatus = new(ClientSettings.AlignOutOfDateStatusWithImpactStatusId, "Only consider tests 'Out of date' if they are 'Impacted'", "General", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithPerimeter, defaultValue: false,
                changeHandler: new AlignOutOfDateStatusWithImpactStatusChangeHandler(),
                tooltip: @"Set to TRUE if NCrunch should use test impact status to determine when tests are out of date.  When this mode is enabled, test coverage markers will only dim when their tests are physically impacted by code changes.");

        /// <summary>
        /// First ComponentSetting. All nine ComponentSetting declarations from here through
        /// IgnoredTests pass MultipleWithInheritance as the previous kind. This one has an empty
        /// string array as its default, and the tooltip expects one capability per line. Changes
        /// reload the component through ComponentReloadingChangeHandler.
        /// </summary>
        public readonly ComponentSetting<string[]> RequiredCapabilities = new("RequiredCapabilities", "Required capabilities", "General", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithInheritance,
                changeHandler: new ComponentReloadingChangeHandler(),
                defaultValue: new string[0],
                tooltip: @"Specifies a list of 'capabilities' required for a computer to build this project.  Capabilities are specified as a list of strings, with each individual capability existing on a new line.  Specify a computer's available capabilities using global configuration.  Computers without any required capabilities will not build this project.");

        /// <summary>
        /// A signed int with a default of 1000. The tooltip's quarter rule gives 1000 / 4 = 250 for
        /// lower-importance build tasks. It has no change handler.
        /// </summary>
        public readonly ComponentSetting<int> BuildPriority = new("BuildPriority", "Build priority", "Build Settings", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithInheritance, defaultValue: 1000,
               tooltip: @"Defines the priority of build tasks created for this project in the processing queue.  Set this value higher to make NCrunch put more priority on building this project relative to other tasks.  This value will be divided by 4 for build tasks of lower importance.");

        /// <summary>
        /// Defaults to true, and changes reload the component.
        /// </summary>
        public readonly ComponentSetting<bool> AutoDetectNugetBuildDependencies = new("AutoDetectNugetBuildDependencies", "Auto-detect NuGet build dependencies", "Build Settings", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithInheritance, defaultValue: true,
                changeHandler: new ComponentReloadingChangeHandler(),
                tooltip: @"Set to TRUE if NCrunch is to try and include entire NuGet packages in this component's workspace where these packages are referenced using MSBuild imports.  Where NuGet packages are large, this can greatly increase workspace disk consumption by NCrunch.");

        /// <summary>
        /// Uses IgnoreComponentChangeHandler instead of the reloading handler used by its
        /// neighbours. Defaults to false.
        /// </summary>
        public readonly ComponentSetting<bool> IgnoreThisComponentCompletely = new("IgnoreThisComponentCompletely", "Ignore this component completely", "General", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithInheritance, defaultValue: false,
                changeHandler: new IgnoreComponentChangeHandler(),
                tooltip: @"If set to TRUE, NCrunch will not load this project and will not build it.  Note that ignoring a project can cause build errors to occur for projects that depend on it.");

        /// <summary>
        /// Component-level version of the solution-wide include list, with the same type, label and
        /// empty default. The tooltip resolves its wildcards against the project file path instead
        /// of the .sln path.
        /// </summary>
        public readonly ComponentSetting<AdditionalFilesToInclude> AdditionalFilesToIncludeForProject = new("AdditionalFilesToIncludeForProject", "Additional files to include", "General", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithInheritance,
                changeHandler: new ComponentReloadingChangeHandler(),
                defaultValue: new AdditionalFilesToInclude(new string[0]),
                tooltip: @"Specifies a series of wildcard expressions identifying files to include in the component's workspace, relative to its project file path.  Directory structures can be included recursively using **.*, for example: ..\Includes\**.*");

        /// <summary>
        /// An array of FileSpec that starts empty, with no change handler.
        /// </summary>
        public readonly ComponentSetting<FileSpec[]> FilesExcludedFromAutoBuild = new("FilesExcludedFromAutoBuild", "Files excluded from auto build", "General", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithInheritance, defaultValue: new FileSpec[0],
                tooltip: @"Specifies a series of wildcards identifying files for which NCrunch will not automatically trigger a build when changes are made.");

        /// <summary>
        /// Paths are wrapped in ImplicitProjectDependencies, starting from an empty string array.
        /// Changes reload the component.
        /// </summary>
        public readonly ComponentSetting<ImplicitProjectDependencies> ImplicitProjectDependencyPathsRelativeToSolutionDirectory = new("ImplicitProjectDependencyPathsRelativeToSolutionDirectory", "Implicit project dependencies", "General", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithInheritance,
                changeHandler: new ComponentReloadingChangeHandler(),
                defaultValue: new ImplicitProjectDependencies(new string[0]),
                tooltip: @"Allows you to specify projects that this project implicitly depends on, i.e. those used at runtime which are not represented by an MSBuild reference.  This can be used to work around limitations introduced by NCrunch's workspacing.");

        /// <summary>
        /// Same shape as the implicit dependencies setting but with the CopiedProjectDependencies
        /// wrapper. Per the tooltip, it is meant for projects that cannot be referenced normally.
        /// </summary>
        public readonly ComponentSetting<CopiedProjectDependencies> CopiedProjectDependencyPathsRelativeToSolutionDirectory = new(
            "CopiedProjectDependencyPathsRelativeToSolutionDirectory", "Copied project dependencies", "General", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithInheritance,
                changeHandler: new ComponentReloadingChangeHandler(),
                defaultValue: new CopiedProjectDependencies(new string[0]),
                tooltip: @"Allows you to specify projects with output assemblies that are required to exist in the output directory of this project in order for tests to run properly.  This should only be used for projects that cannot be referenced normally by this project (i.e. native projects).  For others, consider using the 'Copy referenced assemblies to workspace' setting instead.");

        /// <summary>
        /// The component-level list of hidden warnings, starting empty, with no display text.
        /// </summary>
        public readonly ComponentSetting<string[]> HiddenComponentWarnings = new("HiddenComponentWarnings", now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithInheritance, defaultValue: new string[0]);

        /// <summary>
        /// The only ComponentSetting whose current kind is MultipleWithInheritance instead of
        /// SingleTeamSetting. It starts as an empty ITestSelector array.
        /// </summary>
        public readonly ComponentSetting<ITestSelector[]> IgnoredTests = new("IgnoredTests", now: SettingKind.MultipleWithInheritance, previously: SettingKind.MultipleWithInheritance, defaultValue: new ITestSelector[0]);

        #endregion

        #region Tool Layouts
        /// <summary>
        /// Tool-layout settings carry no display text. Most default to null when the type is
        /// TreeGridLayoutData, or to an explicit sort list when it is TreeGridDataSortOrder.
        /// </summary>
        public readonly NonComponentSetting<TreeGridLayoutData> TestListTreeLayout = new("TestListTreeLayout", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: null);

        public readonly NonComponentSetting<TreeGridLayoutData> DistributedProcessingTreeLayout = new("DistributedProcessingTreeLayout", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: null);
        /// <summary>
        /// The only directive's column name comes from nameof on GridManagementRow.Name, a
        /// compile-time string ("Name") that follows a rename of that property or fails to compile.
        /// The literal names used by the other sort orders would not follow a rename. SortOrder
        /// here is the System.Windows.Forms enum.
        /// </summary>
        public readonly NonComponentSetting<TreeGridDataSortOrder> DistributedProcessingSortOrder = new("DistributedProcessingSortOrder", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: new TreeGridDataSortOrder(new List<LayoutSortDirective>()
        {
            new LayoutSortDirective { Name = nameof(UI.GridManagement.GridManagementRow.Name), SortOrder = SortOrder.Ascending }
        }));
        /// <summary>
        /// Splitter positions default to SplitterDistance.Default. The same pattern repeats for the
        /// processing queue, tests window and hot spots window.
        /// </summary>
        public readonly NonComponentSetting<SplitterDistance> StatusIndicatorSplitterDistance = new("StatusIndicatorSplitterDistance", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: SplitterDistance.Default);

        public readonly NonComponentSetting<TreeGridLayoutData> ProcessingQueueTreeLayout = new("ProcessingQueueTreeLayout", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: null);
        /// <summary>
        /// Its current kind, Multiple, differs from the MultipleWithPerimeter used by the queue's
        /// other layout settings. Sorting is by the literal column "Priority", descending.
        /// </summary>
        public readonly NonComponentSetting<TreeGridDataSortOrder> ProcessingQueueSortOrder = new("ProcessingQueueSortOrder", now: SettingKind.Multiple, previously: SettingKind.MultipleWithPerimeter, defaultValue: new TreeGridDataSortOrder(new List<LayoutSortDirective>()
        {
            new LayoutSortDirective { Name = "Priority", SortOrder = SortOrder.Descending }
        }));
        public readonly NonComponentSetting<SplitterDistance> ProcessingQueueSplitterDistance = new("ProcessingQueueSplitterDistance", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: SplitterDistance.Default);
        /// <summary>
        /// Three independent boolean flags for the processing queue (pending, processing,
        /// completed), each false by default.
        /// </summary>
        public readonly NonComponentSetting<bool> ProcessingQueueHidePending = new("ProcessingQueueHidePending", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: false);
        public readonly NonComponentSetting<bool> ProcessingQueueHideProcessing = new("ProcessingQueueHideProcessing", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: false);
        public readonly NonComponentSetting<bool> ProcessingQueueHideCompleted = new("ProcessingQueueHideCompleted", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: false);
        /// <summary>
        /// A GridNodeId value that defaults to null.
        /// </summary>
        public readonly NonComponentSetting<GridNodeId> ProcessingQueueGridNodeFilter = new("ProcessingQueueGridNodeFilter", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: null);
        /// <summary>
        /// A string that defaults to null. It is separate from WizardEngineMode, which uses Single
        /// kinds.
        /// </summary>
        public readonly NonComponentSetting<string> CurrentEngineMode = new("CurrentEngineMode", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: null);
        public readonly NonComponentSetting<bool> AutoEnable = new("AutoEnable", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: false);
        /// <summary>
        /// Starts as an empty GridAddress array.
        /// </summary>
        public readonly NonComponentSetting<GridAddress[]> DisabledNodes = new("DisabledNodes", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: new GridAddress[0]);
        public readonly NonComponentSetting<TreeGridLayoutData> MetricsTreeLayout = new("MetricsTreeLayout", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: null);
        /// <summary>
        /// Sorts by the literal column "Name", ascending. The two metrics-tree flags below default
        /// to true.
        /// </summary>
        public readonly NonComponentSetting<TreeGridDataSortOrder> MetricsTreeSortOrder = new("MetricsTreeSortOrder", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: new TreeGridDataSortOrder(new List<LayoutSortDirective>()
        {
            new LayoutSortDirective { Name = "Name", SortOrder = SortOrder.Ascending }
        }));
        public readonly NonComponentSetting<bool> MetricsTreeShowExcludedMetrics = new("MetricsTreeShowExcludedMetrics", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: true);
        public readonly NonComponentSetting<bool> MetricsTreeShowTestProjects = new("MetricsTreeShowTestProjects", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: true);

        /// <summary>
        /// These tests-window layout and sort settings now use Multiple, while the splitter,
        /// grouping and menu settings after them stay MultipleWithPerimeter.
        /// </summary>
        public readonly NonComponentSetting<TreeGridLayoutData> TestsWindowTreeLayout = new("TestsWindowTreeLayout", now: SettingKind.Multiple, previously: SettingKind.MultipleWithPerimeter, defaultValue: null);
        public readonly NonComponentSetting<TreeGridDataSortOrder> TestsWindowTreeSortOrder = new("TestsWindowTreeSortOrder", now: SettingKind.Multiple, previously: SettingKind.MultipleWithPerimeter, defaultValue: new TreeGridDataSortOrder(new List<LayoutSortDirective>()
        {
            new LayoutSortDirective { Name = "Name", SortOrder = SortOrder.Ascending }
        }));
        public readonly NonComponentSetting<TreeGridLayoutData> TestsWindowExecutionStepsTreeLayout = new("TestsWindowExecutionStepsTreeLayout", now: SettingKind.Multiple, previously: SettingKind.MultipleWithPerimeter, defaultValue: null);
        /// <summary>
        /// Holds two sort directives, both ascending, with StartedAt listed before StoppedAt. Both
        /// column names come from nameof on TestPerfDataRow, so they track renames of those
        /// members.
        /// </summary>
        public readonly NonComponentSetting<TreeGridDataSortOrder> TestsWindowExecutionStepsTreeSortOrder = new("TestsWindowExecutionStepsTreeSortOrder", now: SettingKind.Multiple, previously: SettingKind.MultipleWithPerimeter,
            defaultValue: new TreeGridDataSortOrder(new List<LayoutSortDirective>()
        {
            new LayoutSortDirective { Name = nameof(Model.PerformanceTracking.TestPerfDataRow.StartedAt), SortOrder = SortOrder.Ascending },
            new LayoutSortDirective { Name = nameof(Model.PerformanceTracking.TestPerfDataRow.StoppedAt), SortOrder = SortOrder.Ascending }
        }));
        public readonly NonComponentSetting<SplitterDistance> TestsWindowSplitterDistance = new("TestsWindowSplitterDistance", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: SplitterDistance.Default);
        /// <summary>
        /// The grouping strategy is a plain string, null by default. The three menu-option maps
        /// each start as a new empty Dictionary whose default comparer matches keys
        /// case-sensitively.
        /// </summary>
        public readonly NonComponentSetting<string> TestsWindowGroupingStrategy = new("TestsWindowGroupingStrategy", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: null);
        public readonly NonComponentSetting<Dictionary<string, bool>> TestsWindowMenuOptions = new("TestsWindowMenuOptions", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: new Dictionary<string, bool>());
        public readonly NonComponentSetting<Dictionary<string, bool>> HotSpotsSolutionWindowMenuOptions = new("HotSpotsSolutionWindowMenuOptions", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: new Dictionary<string, bool>());
        public readonly NonComponentSetting<Dictionary<string, bool>> HotSpotsWindowMenuOptions = new("HotSpotsWindowMenuOptions", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: new Dictionary<string, bool>());
        /// <summary>
        /// A static list of ids that no field in this class declares. "ImpactDetectionMode" here
        /// differs from the id "ImpactDetection" used by the ImpactDetectionMode field, so the
        /// field and this entry do not overlap.
        /// </summary>
        public static readonly string[] RemovedSettings = { "ImpactDetectionMode" };

        /// <summary>
        /// Three hot spots layouts (main, tests and solution trees), each null by default.
        /// </summary>
        public readonly NonComponentSetting<TreeGridLayoutData> HotSpotsTreeLayout = new("HotSpotsTreeLayout", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: null);
        public readonly NonComponentSetting<TreeGridLayoutData> HotSpotsTestsWindowTreeLayout = new("HotSpotsTestsWindowTreeLayout", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: null);
        public readonly NonComponentSetting<TreeGridLayoutData> HotSpotsSolutionTreeLayout = new("HotSpotsSolutionTreeLayout", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: null);
        /// <summary>
        /// Main tree sorts by "MaxExecutionTime" descending, the tests tree by "TotalExecutionTime"
        /// descending and the solution tree by "Name" ascending. All three are literal strings.
        /// </summary>
        public readonly NonComponentSetting<TreeGridDataSortOrder> HotSpotsTreeSortOrder = new("HotSpotsTreeSortOrder", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: new TreeGridDataSortOrder(new List<LayoutSortDirective>()
        {
            new LayoutSortDirective { Name = "MaxExecutionTime", SortOrder = SortOrder.Descending }
        }));
        public readonly NonComponentSetting<TreeGridDataSortOrder> HotSpotsTestsWindowTreeSortOrder = new("HotSpotsTestsWindowTreeSortOrder", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: new TreeGridDataSortOrder(new List<LayoutSortDirective>()
        {
            new LayoutSortDirective { Name = "TotalExecutionTime", SortOrder = SortOrder.Descending }
        }));
        public readonly NonComponentSetting<TreeGridDataSortOrder> HotSpotsSolutionTreeSortOrder = new("HotSpotsSolutionTreeSortOrder", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: new TreeGridDataSortOrder(new List<LayoutSortDirective>()
        {
            new LayoutSortDirective { Name = "Name", SortOrder = SortOrder.Ascending }
        }));
        /// <summary>
        /// Hot spots view state: the splitter defaults to SplitterDistance.Default, test projects
        /// are shown by default, and excluded components are hidden by default.
        /// </summary>
        public readonly NonComponentSetting<SplitterDistance> HotSpotsWindowSplitterDistance = new("HotSpotsWindowSplitterDistance", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: SplitterDistance.Default);
        public readonly NonComponentSetting<bool> HotSpotsTreeShowTestProjects = new("HotSpotsTreeShowTestProjects", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: true);
        public readonly NonComponentSetting<bool> HotSpotsTreeShowExcludedComponents = new("HotSpotsTreeShowExcludedComponents", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: false);

        /// <summary>
        /// Reuses SharedMetricsExcludedChangeHandler, the same handler type as
        /// ShareMetricsExcludedByNCrunch. Defaults to true.
        /// </summary>
        public readonly NonComponentSetting<bool> ShareHotspotComponentsExcludedByNCrunch = new("ShareHotspotComponentsExcludedByNCrunch", "Share hot spots components excluded by NCrunch", "Team Settings",
                now: SettingKind.SingleTeamSetting, previously: SettingKind.MultipleWithPerimeter, defaultValue: true,
                changeHandler: new SharedMetricsExcludedChangeHandler(),
                tooltip: @"Set to TRUE if NCrunch should store which components are excluded in the Hot Spots Window inside the shared NCrunch solution settings file.  When set to FALSE, NCrunch will store excluded components in the user NCrunch solution settings file.");

        /// <summary>
        /// Only the component exclusion list has a change handler,
        /// HotSpotsExclusionsUpdateChangeHandler. The line exclusion list below passes none. Both
        /// were previously Multiple.
        /// </summary>
        public readonly NonComponentSetting<HotSpotsExclusions> HotSpotsExclusionList = new("HotSpotsExclusionList", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.Multiple, changeHandler: new HotSpotsExclusionsUpdateChangeHandler(), defaultValue: new HotSpotsExclusions());
        public readonly NonComponentSetting<HotSpotsLineExclusions> HotSpotsLineExclusionList = new("HotSpotsLineExclusionList", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.Multiple, defaultValue: new HotSpotsLineExclusions());

        /// <summary>
        /// The default comes from LogSummarySynchroniser.DefaultDataSortOrder instead of a list
        /// built inline like the other sort orders.
        /// </summary>
        public readonly NonComponentSetting<TreeGridDataSortOrder> LogSummarySortOrder = new("LogSummarySortOrder", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: LogSummarySynchroniser.DefaultDataSortOrder);
        public readonly NonComponentSetting<TreeGridLayoutData> LogSummaryLayout = new("LogSummaryLayout", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: null);

        /// <summary>
        /// Two flags for the inspection popups and search. Located values start excluded and search
        /// values start deduplicated.
        /// </summary>
        public readonly NonComponentSetting<bool> RdiIncludeLocatedValuesInControlFlowPopups = new("RdiIncludeLocatedValuesInControlFlowPopups", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: false);
        public readonly NonComponentSetting<bool> RdiDeduplicateSearchValues = new("RdiDeduplicateSearchValues", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: true);
        /// <summary>
        /// Sorts by "SizeInMB" descending, then holds "Name" ascending as the second directive. The
        /// RdiStorageInspectorTreeLayout field, null by default, is declared on the same source
        /// line right after this initializer closes.
        /// </summary>
        public readonly NonComponentSetting<TreeGridDataSortOrder> RdiStorageInspectorSortOrder = new("RdiStorageInspectorSortOrder", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: new TreeGridDataSortOrder(new List<LayoutSortDirective>()
        {
            new LayoutSortDirective { Name = "SizeInMB", SortOrder = SortOrder.Descending },
            new LayoutSortDirective { Name = "Name", SortOrder = SortOrder.Ascending }
        }));        public readonly NonComponentSetting<TreeGridLayoutData> RdiStorageInspectorTreeLayout = new("RdiStorageInspectorTreeLayout", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: null);

        /// <summary>
        /// Four wizard values use Single for both kinds and carry no display text. Parallel
        /// execution and the inspection feature default to false, ignore-tests defaults to true,
        /// and the engine mode string defaults to null.
        /// </summary>
        public readonly NonComponentSetting<bool> WizardAllowParallelTestExecution = new("WizardAllowParallelTestExecution", now: SettingKind.Single, previously: SettingKind.Single, defaultValue: false);
        public readonly NonComponentSetting<string> WizardEngineMode = new("WizardEngineMode", now: SettingKind.Single, previously: SettingKind.Single, defaultValue: null);
        public readonly NonComponentSetting<bool> WizardIgnoreTests = new("WizardIgnoreTests", now: SettingKind.Single, previously: SettingKind.Single, defaultValue: true);
        public readonly NonComponentSetting<bool> WizardEnableRdi = new("WizardEnableRdi", now: SettingKind.Single, previously: SettingKind.Single, defaultValue: false);

        /// <summary>
        /// A static map from one id string to the id that CPUCoresAssignedToIde now declares. The
        /// value must match that field's id exactly, since the default comparer is case sensitive.
        /// </summary>
        public static readonly Dictionary<string, string> RenamedSettings = new Dictionary<string, string>
        {
            { "CPUCoresAssignedToVisualStudio", "CPUCoresAssignedToIDE" }
        };

        /// <summary>
        /// Visibility maps kept apart from the earlier MenuOptions maps, each starting as a new
        /// empty case-sensitive Dictionary.
        /// </summary>
        public readonly NonComponentSetting<Dictionary<string, bool>> TestsWindowMenuVisibility = new("TestsWindowMenuVisibility", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: new Dictionary<string, bool>());
        public readonly NonComponentSetting<Dictionary<string, bool>> HotSpotsSolutionWindowMenuVisibility = new("HotSpotsSolutionWindowMenuVisibility", now: SettingKind.MultipleWithPerimeter, previously: SettingKind.MultipleWithPerimeter, defaultValue: new Dictionary<string, bool>());

        #endregion
    }
}
