/*
 * Exposes one project's NCrunch configuration as editable properties for a property grid, with
 * attributes supplying each entry's label, category, help text and, for list-like values, a custom
 * editor. Every getter reads straight from the project's Config object, and every setter writes
 * straight back to it, so there is no buffering or undo layer. Before any write, a setter calls
 * the read-only check, which warns the user and blocks the change when the configuration file
 * cannot be written. Most setters then call the project's change notification. A few store the
 * value without notifying, and ignoring the component publishes two events instead. List-like
 * values are wrapped in fresh value objects on each read.
 */
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Design;
using nCrunch.Client.Settings.ChangeHandlers;
using nCrunch.Client.Synchronisation;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core.Configuration;
using nCrunch.Core.Events;
using nCrunch.TestExecution;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    /// <summary>
    /// Holds no state of its own besides the project, so several proxies over the same project see
    /// each other's edits at once through the shared Config object.
    /// </summary>
    public class ComponentConfigProxy
    {
        /// <summary>
        /// Both the source for every getter and the target for every setter; it is set once in the
        /// constructor and never replaced.
        /// </summary>
        private readonly ConfigurableProject project;

        /// <summary>
        /// There is no null check here, so a null project only fails later, on the first property
        /// read or write.
        /// </summary>
        public ComponentConfigProxy(ConfigurableProject project)
        {
            this.project = project;
        }

        /// <summary>
        /// Returns true after showing a modal warning, and the setters then return early, so the
        /// in-memory Config keeps its old value and no change notification is raised. The check
        /// runs on every write rather than once at construction, so a file that becomes read-only
        /// later is still caught. Each blocked edit shows the dialog again.
        /// </summary>
        private bool ConfigFileIsReadOnly()
        {
            if (project.Config.IsConfigFileReadOnly())
            {
                MessageBox.Show(
                    "Cannot save NCrunch configuration for this project because the configuration file is read-only.  Have you backed the file up?",
                    "Project is read-only", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The Editor attribute makes the grid open StringArrayEditor for this value instead of
        /// plain text entry, so capabilities are edited as a list of separate strings.
        /// </summary>
        [Editor(typeof (StringArrayEditor), typeof (UITypeEditor))]
        [Description("Specifies a list of 'capabilities' required for a computer to build this project.  Capabilities are specified as a list of strings, " +
                     "with each individual capability existing on a new line.  Specify a computer's available capabilities using global configuration.  Computers " +
                     "without any required capabilities will not build this project.")]
        [DisplayName("Required capabilities")]
        [Category("General")]
        public StringArrayValue RequiredCapabilities
        {
            // Builds a new wrapper from the stored capabilities on each read, so changing the
            // returned object does nothing to the configuration until it is assigned back through
            // the setter.
            get { return new StringArrayValue(project.Config.RequiredCapabilities.Capabilities); }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // A null value is turned into an empty array, so clearing the editor stores an
                // empty capability set rather than a null one.
                project.Config.RequiredCapabilities = new CapabilitySet((value == null) ? new string[0] : value.ValueContent);

                // The notification follows the assignment so that listeners reading Config see the
                // new capability set.
                project.OnConfigurationChanged();
            }
        }

        [Description("Defines the priority of build tasks created for this project in the processing queue.  Set this value higher to make NCrunch put more priority on building this project relative to other tasks.  This value will be divided by 4 for build tasks of lower importance.")]
        [DisplayName("Build priority")]
        [Category("Build Settings")]
        public int BuildPriority
        {
            // Returns the stored value unchanged; the division for lower-importance tasks
            // described above is not done here.
            get { return project.Config.BuildPriority; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // Any int is stored, including zero or negative values, and unlike most setters
                // this one raises no configuration-changed notification.
                project.Config.BuildPriority = value;
            }
        }

        [Description("Set to TRUE if NCrunch is to try and include entire NuGet packages in this component's workspace where these packages are referenced using " +
                     "MSBuild imports.  Where NuGet packages are large, this can greatly increase workspace disk consumption by NCrunch.")]
        [Category("Build Settings")]
        [DisplayName("Auto-detect NuGet build dependencies")]
        public bool AutoDetectNugetBuildDependencies
        {
            get { return project.Config.AutoDetectNugetBuildDependencies; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // The new flag is stored without calling OnConfigurationChanged, so nothing is
                // notified from this setter.
                project.Config.AutoDetectNugetBuildDependencies = value;
            }
        }
        
        [Description("Set to TRUE if referenced assemblies are to be copied into this component's workspace when executing its tests.  Turning this on can provide compatibility for tests that require this - at the " +
                     "expense of build performance.  This property could be compared to disabling 'shadow copy' for a standard test runner.")]
        [Category("Build Settings")]
        [DisplayName("Copy referenced assemblies to workspace")]
        public bool CopyReferencedAssembliesToWorkspace
        {
            get { return project.Config.CopyReferencedAssembliesToWorkspace; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // Assign first and notify second; listeners that react to the notification read
                // the flag back from Config.
                project.Config.CopyReferencedAssembliesToWorkspace = value;

                project.OnConfigurationChanged();
            }
        }

        [DisplayName("Run pre-build events")]
        [Description("Set to TRUE if pre-build events that are tied to this project are to run as part of the build process.")]
        [Category("Build Settings")]
        public bool RunPreBuildEvents
        {
            get { return project.Config.RunPreBuildEvents; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // Stored flag is picked up through the change notification on the next line, like
                // the other build switches below.
                project.Config.RunPreBuildEvents = value;

                project.OnConfigurationChanged();
            }
        }

        [Description("Set to TRUE if post-build events that are tied to this project are to run as part of the build process.")]
        [Category("Build Settings")]
        [DisplayName("Run post-build events")]
        public bool RunPostBuildEvents
        {
            get { return project.Config.RunPostBuildEvents; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // Same write-then-notify order as the pre-build switch above.
                project.Config.RunPostBuildEvents = value;

                project.OnConfigurationChanged();
            }
        }

        [Category("Build Settings")]
        [Description("Set to TRUE to prevent the signing of this project's output assembly when the project is built by NCrunch.  This can be used to work around signing related issues when using NCrunch (such as when using a password protected key file).")]
        [DisplayName("Prevent signing of output assembly")]
        public bool PreventSigningOfAssembly
        {
            get { return project.Config.PreventSigningOfAssembly; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // Only the flag is stored here; nothing in this setter touches key files or the
                // assembly itself.
                project.Config.PreventSigningOfAssembly = value;

                project.OnConfigurationChanged();
            }
        }

        [Category("Build Settings")]
        [Description("Set to FALSE to prevent Microsoft Code Contracts from running dynamic checking while code from this project is being executed.")]
        [DisplayName("Allow dynamic code contract checking")]
        public bool AllowDynamicCodeContractChecking
        {
            get { return project.Config.AllowDynamicCodeContractChecking; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // Affects runtime checking only; the static checking flag is held in a separate
                // field below.
                project.Config.AllowDynamicCodeContractChecking = value;

                project.OnConfigurationChanged();
            }
        }

        [Description("Set to FALSE to prevent Microsoft Code Contracts from running static checking against the build output assembly during NCrunch builds.  Disabling static code contract checking is generally recommended for performance reasons.")]
        [DisplayName("Allow static code contract checking")]
        [Category("Build Settings")]
        public bool AllowCodeContractChecking
        {
            // The C# property name lacks the word "Static", but it reads and writes
            // AllowStaticCodeContractChecking, which matches the display name the grid shows.
            get { return project.Config.AllowStaticCodeContractChecking; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                project.Config.AllowStaticCodeContractChecking = value;

                project.OnConfigurationChanged();
            }
        }

        [DisplayName("Allow code analysis")]
        [Description("Set to FALSE to prevent Microsoft Code Analysis build steps from executing over this project during NCrunch builds.  Disabling code analysis is generally recommended for performance reasons.")]
        [Category("Build Settings")]
        public bool AllowCodeAnalysis
        {
            get { return project.Config.AllowCodeAnalysis; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // Like the other build switches, the change reaches listeners only through the
                // notification that follows.
                project.Config.AllowCodeAnalysis = value;

                project.OnConfigurationChanged();
            }
        }

        [Category("General")]
        [Description("If set to TRUE, NCrunch will not load this project and will not build it.  Note that ignoring a project can cause build " +
                     "errors to occur for projects that depend on it.")]
        [DisplayName("Ignore this component completely")]
        public bool IgnoreThisComponentCompletely
        {
            get { return project.Config.IgnoreThisComponentCompletely; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // This setter does not call OnConfigurationChanged. It publishes two events
                // through EventRouter instead: first a refresh of the visible configuration, then
                // a request to reset the system.
                project.Config.IgnoreThisComponentCompletely = value;
                EventRouter.Publish(new VisibleConfigRefreshRequiredEvent());
                EventRouter.Publish(new SystemResetRequiredEvent());
            }
        }

        [Description("If set to TRUE, the build engine will instrument the output assembly of this project for runtime analysis.  Note that instrumentation is required for code coverage to work for this project.")]
        [Category("Build Settings")]
        [DisplayName("Instrument output assembly")]
        public bool InstrumentAssembly
        {
            // Read by the line-timing option below, but the two flags are stored independently and
            // neither setter forces the other on.
            get { return project.Config.InstrumentAssembly; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                project.Config.InstrumentAssembly = value;

                project.OnConfigurationChanged();
            }
        }

        [Description("If set to TRUE, NCrunch will profile the code under test to analyse execution times and identify hotspots.  For this feature to work, the 'Instrument output assembly' build option must be enabled.  This feature only applies to Visual Studio 2010 and above.")]
        [Category("Test Settings")]
        [DisplayName("Analyse line execution times")]
        public bool AnalyseExecutionTimes
        {
            get { return project.Config.AnalyseExecutionTimes; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // Nothing here checks that instrumentation is enabled, so this flag can be stored
                // as TRUE while InstrumentAssembly is FALSE.
                project.Config.AnalyseExecutionTimes = value;
                project.OnConfigurationChanged();
            }
        }

        [Category("Test Settings")]
        [Description("If set to TRUE, NCrunch will attempt to automatically intercept any stack overflow error caused by code under test.  Disabling this setting can marginally improve performance of code under test at the expense of allowing stack overflows to wipe out relevant test data.")]
        [DisplayName("Detect stack overflow")]
        public bool DetectStackOverflow
        {
            get { return project.Config.DetectStackOverflow; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // Write-then-notify, like the other test settings.
                project.Config.DetectStackOverflow = value;
                project.OnConfigurationChanged();
            }
        }


        [DisplayName("Pre-load all assembly references into test environment")]
        [Category("Test Settings")]
        [Description("If set to TRUE, NCrunch will automatically pre-load all assembly references required by this project into the test environment before executing tests.  This can be used to enforce stricter control over the CLR's runtime assembly resolution logic at the expense of a longer time taken to initialise the test environment.")]
        public bool PreloadReferencedAssemblies
        {
            get { return project.Config.PreloadReferencedAssemblies; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // The flag only takes effect through whatever handles the change notification;
                // this setter loads nothing itself.
                project.Config.PreloadReferencedAssemblies = value;
                project.OnConfigurationChanged();
            }
        }

        [DisplayName("Consider inconclusive tests as passing")]
        [Category("Test Settings")]
        [Description("If set to TRUE, NCrunch will consider tests with an inconclusive status to be passing tests.  If set to FALSE, NCrunch " +
                     "will consider all inconclusive tests to be failing.")]
        public bool ConsiderInconclusiveTestsAsPassing
        {
            get { return project.Config.ConsiderInconclusiveTestsAsPassing; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // Stored as a plain flag; mapping inconclusive results to pass or fail happens
                // wherever the flag is read.
                project.Config.ConsiderInconclusiveTestsAsPassing = value;
                project.OnConfigurationChanged();
            }
        }

        [Category("Build Settings")]
        [Description("If set to TRUE, NCrunch will shadow-copy statically referenced assemblies for this project into the workspaces it uses to build and run tests.  " +
                     "Disabling this feature will trigger NCrunch to reference static assemblies directly from your solution instead of the workspace, and should only " +
                     "be used if you are experiencing problems.")]
        [DisplayName("Include static references in workspace")]
        public bool IncludeStaticReferencesInWorkspace
        {
            get { return project.Config.IncludeStaticReferencesInWorkspace; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // The change notification follows so that the workspace behaviour can be
                // recomputed from the new flag.
                project.Config.IncludeStaticReferencesInWorkspace = value;
                project.OnConfigurationChanged();
            }
        }

        [Description("Specifies a custom build platform to use (i.e. 'x86', 'AnyCPU') when building this component.  Leaving this blank will use the " +
                     "MSBuild default.  This is represented in the underlying .proj file with the $(Platform) build property.")]
        [Category("Build Settings")]
        [DisplayName("Use build platform")]
        public string UseBuildPlatform
        {
            get { return project.Config.UseBuildPlatform; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // The string is stored as given, so null, empty or padded text passes through
                // untouched; this class adds no trimming or validation.
                project.Config.UseBuildPlatform = value;
                project.OnConfigurationChanged();
            }
        }

        [Description("Specifies a custom build configuration to use (i.e. 'DEBUG', 'RELEASE') when building this component.  Leaving this blank will use the " +
                     "MSBuild default.  This is represented in the underlying .proj file with the $(Configuration) build property.")]
        [DisplayName("Use build configuration")]
        [Category("Build Settings")]
        public string UseBuildConfiguration
        {
            get { return project.Config.UseBuildConfiguration; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // Stored verbatim, like the build platform above, with no check against the
                // project's known configurations.
                project.Config.UseBuildConfiguration = value;
                project.OnConfigurationChanged();
            }
        }

        [DisplayName("Build process CPU architecture")]
        [Description("Controls the CPU architecture used when loading MSBuild and building this project.  You can set this to x64 if you are making " +
                     "use of custom x64 build tasks during your build.  Note: This configuration will NOT control the processor architecture of " +
                     "the output assembly, for this, refer to 'Use build platform' instead.")]
        [Category("Build Settings")]
        public ProcessorArchitecture BuildProcessArchitecture
        {
            get { return project.Config.BuildProcessArchitecture; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // Stored as an enum value; this setting is kept apart from UseBuildPlatform, which
                // sets the output platform.
                project.Config.BuildProcessArchitecture = value;
                project.OnConfigurationChanged();
            }
        }

        [Description("Can be used to specify the full file path of a proxy process that will be used for the execution of all test tasks.  This can " +
                     "be used to configure custom profilers and mocking frameworks to work with NCrunch.")]
        [Category("Test Settings")]
        [DisplayName("Proxy process file path")]
        public string ProxyProcessPath
        {
            get { return project.Config.ProxyProcessPath; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // The path is not checked for existence or format before it is stored.
                project.Config.ProxyProcessPath = value;
                project.OnConfigurationChanged();
            }
        }

        [DisplayName("Use CPU architecture")]
        [Description("Specifies a custom CPU architecture to use when NCrunch is loading this assembly into a test environment.  This setting only applies for projects set to build to a platform of AnyCPU.  " +
                     "You can use this to force NCrunch to use a different CPU architecture to that usually used when running tests over the project.")]
        [Category("Test Settings")]
        public CustomProcessorArchitecture UseCPUArchitecture
        {
            get { return project.Config.UseCPUArchitecture; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // Stores the enum directly; any AnyCPU condition is left to the code that reads
                // this value.
                project.Config.UseCPUArchitecture = value;
                project.OnConfigurationChanged();
            }
        }

        [Description("Controls the thread apartment state (STA/MTA) used when executed tests with the MSTest framework.  This setting is applicable only to MSTest.")]
        [Category("Test Settings")]
        [DisplayName("MSTest thread apartment state")]
        public ThreadApartmentState MSTestThreadApartmentState
        {
            get { return project.Config.MSTestThreadApartmentState; }
            set
            {
                // This is the only setter that compares with the current value first. Choosing the
                // state that is already stored, for example STA when STA is set, returns before
                // the read-only check, so no warning appears and no notification is raised.
                if (project.Config.MSTestThreadApartmentState == value)
                    return;

                if (ConfigFileIsReadOnly())
                    return;

                project.Config.MSTestThreadApartmentState = value;
                project.OnConfigurationChanged();
            }
        }

        [Description("Specifies the default time (in milliseconds) to wait for a single test to execute, before execution times out.  This can be controlled " +
                     "on a more granular level by setting Timeout attributes on tests.  Set to 0 to disable timeout.")]
        [Category("Test Settings")]
        [DisplayName("Default test timeout")]
        public int DefaultTestTimeout
        {
            get { return project.Config.DefaultTestTimeout; }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // Any int is stored, including negative values, and no configuration-changed
                // notification is raised from this setter.
                project.Config.DefaultTestTimeout = value;
            }
        }

        [Description("Specifies a series of wildcard expressions identifying files to include in the component's workspace, relative to its project file path.  " +
                     "Directory structures can be included recursively using **.*, for example: ..\\Includes\\**.*")]
        [Editor(typeof(AdditionalFilesToIncludeEditor), typeof(UITypeEditor))]
        [DisplayName("Additional files to include")]
        [Category("General")]
        public AdditionalFilesToIncludeValue AdditionalFilesToInclude
        {
            get
            {
                // A new wrapper is built on each read, so edits take effect only when the grid
                // assigns the value back through the setter.
                return new AdditionalFilesToIncludeValue(project.Config.AdditionalFilesToInclude);
            }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // ValueContent replaces the whole stored list rather than merging with the
                // previous entries.
                project.Config.AdditionalFilesToInclude = value.ValueContent;
                project.OnConfigurationChanged();
            }
        }

        [Description("Specifies a series of wildcards identifying files for which NCrunch will not automatically trigger a build when changes are made.")]
        [Category("General")]
        [DisplayName("Files excluded from auto build")]
        [Editor(typeof(FileSpecEditor), typeof(UITypeEditor))]
        public FileSpecValue FilesExcludedFromAutoBuild
        {
            // Wraps the stored specs in a new FileSpecValue on each read, for the FileSpecEditor
            // named above.
            get { return new FileSpecValue(project.Config.FilesExcludedFromAutoBuild); }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // The specs replace the stored list, and no configuration-changed notification is
                // raised from this setter.
                project.Config.FilesExcludedFromAutoBuild = value.FileSpecs;
            }
        }

        [Category("General")]
        [Description("Allows you to specify projects that this project implicitly depends on, i.e. those used at runtime which are not represented by an MSBuild reference.  This can be used to work around limitations introduced by NCrunch's workspacing.")]
        [Editor(typeof(ImplicitProjectDependenciesEditor), typeof(UITypeEditor))]
        [DisplayName("Implicit project dependencies")]
        public ImplicitProjectDependenciesValue ImplicitProjectDependencies
        {
            get
            {
                // The wrapper gets the project's file path along with the stored paths, so the
                // editor has the project's location as well as its dependencies.
                return new ImplicitProjectDependenciesValue(project.FilePath, project.Config.ImplicitProjectDependencyPathsRelativeToSolutionDirectory);
            }
            set
            {
                if (ConfigFileIsReadOnly())
                    return;

                // The edited paths replace the stored list in full; the field name records that
                // they are kept relative to the solution directory.
                project.Config.ImplicitProjectDependencyPathsRelativeToSolutionDirectory = value.ValueContent;
                project.OnConfigurationChanged();
            }
        }
    }
}
