/*
 * Turns the console tool's argument array into one set of run options. Parse returns null for an
 * empty array. Otherwise the constructor reads the first argument. It is either a license command,
 * which fills only SetLicenseOptions and returns early, or the .sln, .slnx or project file to run.
 * For a run, the target sets the default results directory, applyOptionsFromCommandLine reads the
 * '/' switches that follow it, and the whole array then goes to CommandLineParameterSettingsBlock
 * for the '-Setting value' overrides. Bad input throws UserException.
 */
using System;
using System.Linq;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core.Settings;

namespace NCrunch.Console
{
    /// <summary>
    /// Only TeamCityTestFilter has a public setter; every other property is set during construction
    /// and keeps its default when a license command ends parsing early.
    /// </summary>
    public class ConsoleExecutionParameters
    {
        public FilePath SolutionFilePath { get; private set; }
        public FilePath ProjectFilePath { get; private set; }
        public CommandLineParameterSettingsBlock Settings { get; private set; }
        /// <summary>
        /// Starts as the path given to Parse and is replaced only by a /C value naming an existing
        /// file.
        /// </summary>
        public FilePath GlobalConfigFilePath { get; private set; }
        /// <summary>
        /// Null when /VS is absent; '/VS dotnet' stores (IDEVersion)9999, the value ConsoleExecutor
        /// checks to select the dotnet SDK.
        /// </summary>
        public IDEVersion? VisualStudioVersion { get; private set; }
        public DirectoryPath ResultsOutputDir { get; private set; }
        public SetLicenseOptions SetLicenseOptions { get; private set; }
        public string EngineModeName { get; private set; }
        public bool ExcludeTestProjectsFromMetricsReport { get; private set; }
        public bool RestoreNugetPackages { get; private set; }
        public bool McpCircularMode { get; private set; }
        public string McpIpcName { get; private set; }
        public bool TeamCityDisableTestReporting { get; private set; }
        public bool TeamCityDisableTestNotRunFailureReporting { get; private set; }
        public bool IgnoredFilteredTestsInRunFailureReporting { get; private set; }
        public SelectorNode TeamCityTestFilter { get; set; }

        /// <summary>
        /// The default global config path is inserted when the static field is initialised; doubled
        /// quotes inside the verbatim string print as single quote characters.
        /// </summary>
        public static readonly string ParameterHelpText = @"Usage: NCrunch.exe target [/VS VisualStudioVersion] [/O OutputDirectory]
             [/C ConfigFile] [-Config1 ConfigValue1 ...]
    or NCrunch.exe /License
    or NCrunch.exe /LicenseServer url

  target     Specifies a .sln or .proj target file representing code NCrunch
             is to build and execute tests from.
  /VS        Specifies the version of Visual Studio to emulate when hosting
             MSBuild.  If not specified, this will default to the highest
             version available, or the highest installed version of the dotnet
             sdk.  Specify '/VS dotnet' to use the latest dotnet SDK instead
             of VS.
  /O         Specifies the name of a directory to contain NCrunch results files
             from the execution run.  If not specified, this will default to 
             'SolutionOrProjectName_NCrunchResults'.
  /C         Specifies an NCrunch global configuration file to use for the run.
             This file must be in the same format as the file at: 
             " + ClientSettingsBlock.GetDefaultGlobalConfigFilePath() + @"
             If not specified, the above file will be used by default.
  /E         Specifies the name of the engine mode to use for the execution
             run.  If not specified, this will default to the first engine
             mode (usually 'Run all tests automatically').
  /T         Specifies that test projects should be excluded from the HTML
             metrics report.  By default, test projects will be included in
             the report.
  /R         Sets NCrunch to automatically restore Nuget packages before
             attempting to load projects.  This can serve as a substitute for
             a separate restore step as part of your CI.
  -Default   Will force the setting to its default value, regardless of any 
             values present in configuration files.
             For example, '-Default GridServerReferencesForComputer'
  -'Setting' Allows individual config settings to be overridden.
             For example, '-LogVerbosity Detailed' will set the engine to
             display detailed log data.  Semicolons can be used to delimit
             non-scalar setting values.
             For example, '-Capabilities ""Capability1;Capability2""'
  /License   Opens a license window allowing you to specify an NCrunch license.
             If further parameters are specified for this option, it can be
             used to enter license details using the command line.
             i.e. NCrunch.exe /license ""Joe Bloggs"" ""1234-1234-1234-1234""
  /LicenseServer
             Allows you to specify the URL of a license server to be used.
             i.e. NCrunch.exe /licenseserver ""http://licenses:8080""
  /TeamCityDisableTestReporting
             Allows you to disable live reporting of test status to Team City.
  /TeamCityDisableTestNotRunFailureReporting
             The build step will not be reported as failed to Team City if
             it contains tests that are not run.
  /IgnoredFilteredTestsInRunFailureReporting
             The run will not take into account filtered tests during the
             determinitation of the exit status of the run and the reporting of
             ignored tests under TeamCity. 
  /TeamCityTestFilter
             The run will only report tests to TeamCity that pass the supplied filter.
             The filters are the same filters that can be specified under the engine-
             mode filter ""Tests to execute automatically"".
             i.e. NCrunch.exe /TeamCityTestFilter ""(IsFailing AND HasCategory 'CustomCategory')""
Example: NCrunch.exe c:\Projects\MySolution.sln /vs 2013 /o TestResults /c
MyCustomConfig.xml -LogVerbosity Summary -MaxNumberOfProcessingThreads 3 -NCrunchCacheStoragePath c:\storage

The above example will perform an end-to-end execution of NCrunch over all
projects within MySolution.sln, using MSBuild components in the same manner
as Visual Studio 2013, placing output files in the 'TestResults' directory,
using a custom configuration file while overriding the LogVerbosity and
MaxNumberOfProcessingThreads configuration settings, while storing cached
results at c:\storage.

Note that the NCrunchCacheStoragePath setting MUST be set to use the console tool.
It is possible to set this using the command line if it is not declared in config
files.";

        public static ConsoleExecutionParameters Parse(FilePath globalConfigFilePath, string[] commandLineArgs)
        {
            // Callers must check for null before reading any property, because an empty argument
            // list yields no object.
            if (commandLineArgs.Length == 0)
                return null;

            return new ConsoleExecutionParameters(globalConfigFilePath, commandLineArgs);
        }

        private ConsoleExecutionParameters(FilePath globalConfigFilePath, string[] commandLineArgs)
        {
            GlobalConfigFilePath = globalConfigFilePath;

            var firstCommand = commandLineArgs[0];

            // The elevated variants share the license branches and differ only in the flag passed
            // on to SetLicenseOptions.
            var setLicenseElevated = firstCommand.CompareCaseInsensitive("/setLicenseElevated");

            if (firstCommand.CompareCaseInsensitive("/license") || setLicenseElevated)
            {
                // A name and a key are both needed, so with fewer than three arguments both are
                // passed as null; arguments after the third are ignored.
                if (commandLineArgs.Length < 3)
                {
                    SetLicenseOptions = SetLicenseOptions.CreateForEnteredKey(null, null, setLicenseElevated);
                    return;
                }

                SetLicenseOptions = SetLicenseOptions.CreateForEnteredKey(commandLineArgs[1], commandLineArgs[2], setLicenseElevated);
                return;
            }

            var setLicenseServerElevated = firstCommand.CompareCaseInsensitive("/setLicenseServerElevated");

            if (firstCommand.CompareCaseInsensitive("/licenseServer") || setLicenseServerElevated)
            {
                // With only '/licenseServer' the URL is passed as null; anything after the second
                // argument is ignored.
                if (commandLineArgs.Length < 2)
                {
                    SetLicenseOptions = SetLicenseOptions.CreateForLicenseServer(null, setLicenseServerElevated);
                    return;
                }

                SetLicenseOptions = SetLicenseOptions.CreateForLicenseServer(commandLineArgs[1], setLicenseServerElevated);
                return;
            }

            // A leading '/' is accepted only when it names an existing file, so an absolute
            // Unix-style path still works while a switch placed first is rejected; a leading '-'
            // is always rejected.
            if ((firstCommand.StartsWith("/") && !System.IO.File.Exists(firstCommand)) || firstCommand.StartsWith("-"))
                throw new UserException("Not a valid project or solution file path: " + firstCommand);

            var projectFilePath = FilePath.FromAbsoluteOrRelativePath(firstCommand, null);
            if (!projectFilePath.Exists())
                throw new UserException("File not found: " + projectFilePath);

            // Exactly one of SolutionFilePath and ProjectFilePath is set; any other extension,
            // such as csproj or proj, counts as a project, and ConsoleExecutor branches on which
            // one is non-null.
            if (projectFilePath.HasExtension("sln") || projectFilePath.HasExtension("slnx"))
                SolutionFilePath = projectFilePath;
            else
                ProjectFilePath = projectFilePath;

            ResultsOutputDir = projectFilePath.Directory.GetDirectory(projectFilePath.GetExtensionlessFileName() + "_NCrunchResults");

            applyOptionsFromCommandLine(commandLineArgs);

            // The full array, target and '/' switches included, is passed with an empty string in
            // front, which moves the target from index 0 to index 1.
            Settings = CommandLineParameterSettingsBlock.CreateForConsoleTool((new[] {""}.Concat(commandLineArgs)).ToArray());
        }

        /// <summary>
        /// Reads switches as name/value pairs after the target. A token not starting with '/' is
        /// skipped together with the token after it, which steps over '-Setting value' pairs. A
        /// repeated switch overwrites the earlier value.
        /// </summary>
        private void applyOptionsFromCommandLine(string[] commandLineArgs)
        {
            // Each pair advances the index by two, and a value-less flag decrements it first so
            // the net step is one. Trace for [target, /t, /o, out, -LogVerbosity, Detailed]: i=1
            // sets the /t flag and moves to 2, /o takes 'out' and moves to 4, the '-' pair moves
            // to 6, and the loop ends.
            for (var i = 1; i < commandLineArgs.Length; i += 2)
            {
                var arg = commandLineArgs[i];
                if (arg.StartsWith("/"))
                {
                    // Flags are matched before the missing-value check, so a flag may be the last
                    // argument.
                    if (arg.CompareCaseInsensitive("/t"))
                    {
                        ExcludeTestProjectsFromMetricsReport = true;
                        i--;
                        continue;
                    }

                    if (arg.CompareCaseInsensitive("/r"))
                    {
                        RestoreNugetPackages = true;
                        i--;
                        continue;
                    }

                    if (arg.CompareCaseInsensitive("/TeamCityDisableTestReporting"))
                    {
                        TeamCityDisableTestReporting = true;
                        i--;
                        continue;
                    }

                    if (arg.CompareCaseInsensitive("/McpCircularMode"))
                    {
                        McpCircularMode = true;
                        i--;
                        continue;
                    }

                    if (arg.CompareCaseInsensitive("/TeamCityDisableTestNotRunFailureReporting"))
                    {
                        TeamCityDisableTestNotRunFailureReporting = true;
                        i--;
                        continue;
                    }

                    if (arg.CompareCaseInsensitive("/IgnoredFilteredTestsInRunFailureReporting"))
                    {
                        IgnoredFilteredTestsInRunFailureReporting = true;
                        i--;
                        continue;
                    }

                    // Value switches and unrecognised switches in the last position fail here.
                    if (i + 1 == commandLineArgs.Length)
                        throw new UserException("Argument specified (" + arg + ") but no value was given");

                    var val = commandLineArgs[i + 1];

                    if (arg.CompareCaseInsensitive("/McpIpcName"))
                    {
                        McpIpcName = val;
                        continue;
                    }

                    if (arg.CompareCaseInsensitive("/vs"))
                    {
                        // 'dotnet' maps to 9999. Any other value is prefixed with 'VS' and parsed
                        // case-insensitively, so '/VS 2013' selects the member named VS2013. An
                        // unknown name makes Enum.Parse throw ArgumentException rather than
                        // UserException.
                        if (val.CompareCaseInsensitive("dotnet"))
                            VisualStudioVersion = (IDEVersion)9999;
                        else
                            VisualStudioVersion = (IDEVersion) Enum.Parse (typeof (IDEVersion), "VS" + val, true);
                        continue;
                    }

                    if (arg.CompareCaseInsensitive("/o"))
                    {
                        // The directory does not have to exist yet.
                        ResultsOutputDir = DirectoryPath.FromAbsoluteOrRelativePath(val, null);
                        continue;
                    }

                    if (arg.CompareCaseInsensitive("/TeamCityTestFilter"))
                    {
                        TeamCityTestFilter = SelectorNode.FromString(val);
                        continue;
                    }
                    
                    if (arg.CompareCaseInsensitive("/c"))
                    {
                        // Unlike /O, the config file must already exist.
                        var specifiedGlobalConfigFile = FilePath.FromAbsoluteOrRelativePath(val, null);
                        if (!specifiedGlobalConfigFile.Exists())
                            throw new UserException("Specified config file does not exist: " + specifiedGlobalConfigFile);

                        GlobalConfigFilePath = specifiedGlobalConfigFile;
                        continue;
                    }

                    if (arg.CompareCaseInsensitive("/e"))
                    {
                        // Stored unchecked; ConsoleExecutor looks the name up once the solution is
                        // opened.
                        EngineModeName = val;
                        continue;
                    }

                    // Only '/' tokens reach here, so '-' settings are never reported as unknown.
                    throw new UserException("Unknown argument: " + arg);
                }
            }
        }
    }
}
