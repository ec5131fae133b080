/*
 * Drives a component through analysis, build and post-build processing. AnalyseComponentBuild
 * writes one query into a load-only copy of the project, evaluates it up to reference resolution,
 * and turns the returned properties and item lists into a ComponentBuildAnalysisResult. Build
 * composes global properties, places NuGet restore output in the workspace, trims targets, builds
 * through a freshly created IBuildableProject and fills a BuildOutput from a build-time query.
 * PerformPostProcessingOfBuiltAssembly then runs the CIL tasks on the compiled assembly that
 * BuildOutput names. Each call that loads a project creates its own instance and unloads it in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.Compiler.CapacityAllocation;
using nCrunch.Compiler.CilProcessingTasks;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Compiler.StaticManipulation;

namespace nCrunch.Compiler
{
    /// <summary>
    /// Build and AnalyseComponentBuild both read these three properties to create and initialise
    /// the buildable project, so the properties must be set first.
    /// </summary>
    public interface IRemoteBuildRunner
    {
        FilePath BuildableProjectAssemblyPath { get; set; }
        string BuildableProjectTypeName { get; set; }
        DirectoryPath MSBuildDirectory { get; set; }

        BuildOutput Build(ComponentBuildParameters parameters);

        ComponentBuildAnalysisResult AnalyseComponentBuild(ComponentLoadParameters parameters);
    }

    /// <summary>
    /// Runs in the build process: loads a component's project into the build engine's MSBuild
    /// through the engine's buildable project type (named by BuildableProjectAssemblyPath and
    /// BuildableProjectTypeName, set first), analyses or builds it there, and reads what the
    /// build produced through queries written into the project. The engine runs the post-build
    /// steps on the built assembly in its own process.
    /// </summary>
    public class RemoteBuildRunner : IRemoteBuildRunner
    {
        public virtual FilePath BuildableProjectAssemblyPath { get; set; }
        public virtual string BuildableProjectTypeName { get; set; }
        public virtual DirectoryPath MSBuildDirectory { get; set; }

        public virtual BuildOutput Build(ComponentBuildParameters parameters)
        {
            // Timing covers the whole method, including property setup and reading the results;
            // the elapsed time is stored as BuildTime just before returning.
            var stopwatch = Stopwatch.StartNew();
            var projectDirectory = parameters.ProjectFilePath.Directory;
            var output = new BuildOutput { ProjFilePath = parameters.ProjectFilePath, PerfTracker = parameters.PerfTracker ?? new Common.PerformanceTracking.PerfTracker(), DotNetCoreSdkVersion = parameters.DotNetCoreSdkVersion };
            // The engine opens the first activity before the call and closes the second when the results arrive.
            output.PerfTracker.StopTrackingActivity("Send instructions to host process over IPC", false);
            var buildXml = parameters.BuildXml;

            // MSBuild global properties override the values the project defines. The entries below
            // therefore take precedence over the project's own settings.
            var globalProperties = createGlobalProperties(parameters.UseBuildConfiguration, parameters.UseBuildPlatform, parameters.SolutionDir, parameters.SolutionName, parameters.TargetFramework, parameters.CustomBuildProperties);
            if (parameters.OriginalSolutionPath != null)
                globalProperties["SolutionPath"] = parameters.OriginalSolutionPath.AbsolutePath;
            // An empty global value overrides the project's event command, so the event runs
            // nothing.
            if (!parameters.RunPreBuildEvents)
                globalProperties["PreBuildEvent"] = string.Empty;
            if (!parameters.RunPostBuildEvents)
                globalProperties["PostBuildEvent"] = string.Empty;
            // OutDir is set only when overriding is asked for and a path exists. The trailing
            // separator turns "C:\out" into "C:\out\".
            if (parameters.OverrideOutputPath && parameters.OutputPathInBuildXml != null)
                globalProperties["OutDir"] = withTrailingSeparator(parameters.OutputPathInBuildXml.AbsolutePath);
            if (parameters.AssemblyKeyFile != null)
                globalProperties["AssemblyOriginatorKeyFile"] = parameters.AssemblyKeyFile.AbsolutePath;

            // NuGet's restore output is carried from the client into the workspace copy of the
            // project, where its generated imports expect it.
            var originalProjectDirectory = (parameters.OriginalProjectFilePathOnClient ?? parameters.OriginalProjectPath)?.Directory;
            // The NuGet files are placed only when the original project directory is known. Rebase
            // maps a client folder under that directory to the same place under the workspace
            // project directory, for example <original>\obj to <workspace>\obj.
            if (originalProjectDirectory != null)
            {
                parameters.ProjectAssetsJson?.WriteToWorkspace(originalProjectDirectory, projectDirectory);
                parameters.NugetPropsFile?.WriteToDirectory(parameters.NugetPropsFile.FilePathOnClient.Directory.Rebase(originalProjectDirectory, projectDirectory));
                parameters.NugetTargetsFile?.WriteToDirectory(parameters.NugetTargetsFile.FilePathOnClient.Directory.Rebase(originalProjectDirectory, projectDirectory));
            }

            // The hook runs before target removal and project load, so any change it makes to the
            // XML or the global properties is part of what gets built.
            parameters.BuildTimeEvents?.OnPrepareProjectForBuild?.Invoke(parameters, buildXml, globalProperties, output);

            // The SDK imports AfterMicrosoftNETSdkTargets after all of its targets.
            var injectionPoint = new BuildImportInjectionPoint("AfterMicrosoftNETSdkTargets", parameters.AfterMicrosoftNETSdkTargets);
            // The disabled targets are removed from the build XML before the project is
            // initialised from it.
            parameters.PlatformType.GetBuildTargetRemover(buildXml, globalProperties, parameters, injectionPoint).RemoveTargets(parameters.DisabledBuildTargets);

            // The query is created on the same build XML before Initialise loads it, so its query
            // targets are part of the loaded project.
            var query = new BuildTimeQuery(buildXml, projectDirectory);
            var project = createBuildableProject();
            project.Initialise(buildXml, parameters.ProjectFilePath, parameters.OriginalProjectPath ?? parameters.ProjectFilePath, globalProperties, MSBuildDirectory);
            try
            {
                // Other projects of the solution are referenced through their built assemblies.
                project.RemoveItems("ProjectReference");
                // Framework references are deduplicated by file name without extension. For
                // example, two System.Runtime.dll paths from different folders leave only the
                // first.
                project.AdjustAssemblyReferencesToAlignWithWorkspace(parameters.AssemblyReferences.Where(r => r.IsSDKReference).Select(r => r.Path).Distinct(new FileNameWithoutExtensionComparer()).ToList());
                // Every reference not marked as an SDK reference, including other components'
                // built assemblies, is added as a component reference.
                project.AddComponentReferences(parameters.AssemblyReferences.Where(r => !r.IsSDKReference));
                if (!string.IsNullOrEmpty(parameters.PrepareForBuildDependsOn))
                    project.SetPrepareForBuildDependsOn(parameters.PrepareForBuildDependsOn);

                // Errors and warnings go straight into the output's lists.
                project.Build(parameters.MSBuildLogLevel, output.BuildErrors, output.BuildWarnings);
                // Build messages must be read before Unload, while the project is still loaded.
                query.ExtractQueryResultsFromBuildMessages(project.GetBuildMessages());
            }
            finally
            {
                // The project is unloaded even when the build throws; any exception still
                // propagates after this.
                project.Unload();
            }

            // With no output path reported, the compiled assembly, output directory, config and
            // deps fields stay unset.
            if (!string.IsNullOrEmpty(query.OutputFilePath))
            {
                output.CompiledAssemblyFilePath = FilePath.FromAbsoluteOrRelativePath(query.OutputFilePath, projectDirectory);
                output.BuildOutputDirectory = output.CompiledAssemblyFilePath.Directory;
                // For "Foo.dll" this looks for "Foo.dll.config" beside the assembly; a missing
                // file leaves ConfigFilePath null.
                var configFile = output.BuildOutputDirectory.GetFile(output.CompiledAssemblyFilePath.GetFileName() + ".config");
                output.ConfigFilePath = configFile.Exists() ? configFile : null;
                // The deps file is named from TargetName, so "Foo" gives "Foo.deps.json"; its
                // content is read only when the file exists.
                var depsFile = output.BuildOutputDirectory.GetFile(query.TargetName + ".deps.json");
                output.DotNetCoreDepsFileContent = depsFile.Exists() ? depsFile.ReadContentAsString() : null;
            }

            // Missing query results become empty arrays before the platform expands them into
            // instrumentation references.
            output.AssemblyReferencesUsedDuringBuild = parameters.PlatformType.GetAssemblyReferenceFilePathsForInstrumentation(query.TargetFrameworkDirectories ?? new DirectoryPath[0], query.AssemblyReferencePaths ?? new FilePath[0]);
            output.AssemblyReferencesNormallyCopiedDuringBuild = query.ReferenceCopyLocalPaths;
            // Null item lists are skipped. Entries with the same target location overwrite earlier
            // ones, so CopyToOutputDirectoryItems wins over CopyNewerResources, which wins over
            // CopyAlwaysResources.
            foreach (var copiedFile in new[] { query.CopyAlwaysResources, query.CopyNewerResources, query.CopyToOutputDirectoryItems }.Where(f => f != null).SelectMany(f => f))
                output.CopiedContentFilesByTargetFilePath[copiedFile.CopyTargetLocation] = copiedFile;

            output.BuildTime = stopwatch.Elapsed;
            output.PerfTracker.StartTrackingActivity("Return results to engine over IPC");
            return output;
        }

        /// <summary>
        /// Evaluates the project up to its resolved references (no compile) and reads from it its
        /// files, references and build settings, the values the platform factories and modules ask
        /// for, and the imports to evaluate. The first platform factory that applies gives the
        /// platform type.
        /// </summary>
        public virtual ComponentBuildAnalysisResult AnalyseComponentBuild(ComponentLoadParameters parameters)
        {
            var projectDirectory = parameters.ProjectFilePath.Directory;
            // The language comes from the project file's extension alone.
            var result = new ComponentBuildAnalysisResult { LoadOutput = new LoadOutput { Language = getLanguage(parameters.ProjectFilePath) } };
            var loadOutput = result.LoadOutput;
            var loadTimeQuery = new LoadTimeQuery();
            // Holds scalar property values by name, and below it item lists by name; each is
            // filled by the query callbacks when the results are extracted.
            var values = new Dictionary<string, string>();
            var items = new Dictionary<string, string[]>();

            // These three values land in loadTimeQuery, which the cleanup and the platform type
            // both read afterwards.
            var queryElements = new List<IBuildQueryElement>
            {
                new ScalarQueryElement(v => loadTimeQuery.BaseIntermediateOutputPath = v, "BaseIntermediateOutputPath"),
                new ScalarQueryElement(v => loadTimeQuery.IntermediateOutputPath = v, "IntermediateOutputPath"),
                new ScalarQueryElement(v => loadTimeQuery.TargetFrameworkVersion = v, "TargetFrameworkVersion")
            };
            // An empty value is stored as null, so the later null checks treat an empty property
            // the same as an unset one. The reads further down index these names directly.
            queryElements.AddRange(new[] { "TargetFramework", "AssemblyName", "OutDir", "OutputPath", "SignAssembly", "AssemblyOriginatorKeyFile", "PlatformTarget", "Prefer32Bit", "NETCoreSdkVersion", "PrepareForBuildDependsOn", "AfterMicrosoftNETSdkTargets", "CustomAfterMicrosoftCommonTargets", "PreBuildEvent", "PostBuildEvent", "ProjectAssetsFile", "MSBuildProjectExtensionsPath", "EnableDefaultItems" }
                .Select(name => new ScalarQueryElement(v => values[name] = string.IsNullOrEmpty(v) ? null : v, name)));
            queryElements.AddRange(new[] { "Compile", "Content", "None", "EmbeddedResource", "ReferencePath", "ProjectReference", "$TargetFrameworkDirectory", "$NuGetPackageFolders", "$DefaultItemExcludes", "$DefaultExcludesInProjectFolder" }
                .Select(name => new MultiQueryElement(v => items[name] = v, name)));
            string cliToolReferences = null;
            // Each tool reference is rendered as "Identity|Version", with references joined by
            // ';', for example "tool-a|1.0;tool-b|2.1"; the string is parsed further down.
            queryElements.Add(new ExpressionQueryElement(v => cliToolReferences = v, "@(DotNetCliToolReference->'%(Identity)|%(Version)')"));
            string frameworkReferences = null, transitiveFrameworkReferences = null;
            queryElements.Add(new ExpressionQueryElement(v => frameworkReferences = v, "@(FrameworkReference)"));
            queryElements.Add(new ExpressionQueryElement(v => transitiveFrameworkReferences = v, "@(TransitiveFrameworkReference)"));
            // Each caller-supplied expression is evaluated, and a non-empty result that names an
            // existing file becomes an import dependency.
            queryElements.AddRange((parameters.ImportExpressionsToEvaluate ?? new List<string>()).Select(expression => new ExpressionQueryElement(v => addImport(result, v, projectDirectory), expression)));
            // The platform factories' own values ride in the same query, so CheckIfApplies further
            // down can use them.
            queryElements.AddRange(parameters.PlatformTypeFactories.SelectMany(f => f.GetLoadTimeQueryElements()));
            // Each declaration type is instantiated, with non-public constructors allowed. Its
            // query elements fill that same instance, which is handed back in
            // LoadTimeQueryResults.
            var declarations = (parameters.LoadTimeQueryDeclarations ?? new Common.ModuleManagement.ModuleTypeReference[0]).Select(r => (ILoadTimeQueryDeclaration)Activator.CreateInstance(r.ResolvedType, true)).ToArray();
            queryElements.AddRange(declarations.SelectMany(d => d.GetLoadTimeQueryElements()));

            var buildQuery = new BuildQuery(queryElements.ToArray());
            // The query is placed in the build XML so that it runs after
            // ResolveAssemblyReferences, once references are resolved.
            buildQuery.WriteQueryToBuildXml(parameters.BuildXml, "ResolveAssemblyReferences");

            string[] importedFiles;
            // The query is written into a load-only copy beside the project (nCrunchTemp_<guid>.<ext>), never over the
            // user's project file; ProjectLoadTempFileCleaner removes the copy and what MSBuild wrote under its name.
            var temporaryProjectFilePath = projectDirectory.GetFile("nCrunchTemp_" + Guid.NewGuid().ToString("D") + "." + parameters.ProjectFilePath.GetExtension(), false);
            // Referenced projects are only asked for their outputs, not built: the engine builds them itself, and a build
            // here would inherit the copy's project-name overrides.
            var globalProperties = createGlobalProperties(parameters.UseBuildConfiguration, parameters.UseBuildPlatform, parameters.SolutionDir, parameters.SolutionName, parameters.TargetFramework, parameters.CustomBuildProperties);
            globalProperties["BuildProjectReferences"] = "false";
            var project = createBuildableProject();
            // The project loads under the temporary path, while the real project path is passed as
            // the original path.
            project.Initialise(parameters.BuildXml, temporaryProjectFilePath, parameters.ProjectFilePath, globalProperties, MSBuildDirectory);
            try
            {
                // Only the query target runs; nothing is compiled.
                var queryOutput = project.GetOutputFromTarget(temporaryProjectFilePath, BuildQuery.BuildQueryTargetName, parameters.BuildLogVerbosity);
                // Evaluation errors are only logged. Extraction continues with whatever messages
                // came back.
                foreach (var error in queryOutput.Errors ?? new string[0])
                    Logger.LogLine("Error while analysing " + parameters.ProjectFilePath + ": " + error);
                buildQuery.ExtractQueryResultsFromBuildMessages(queryOutput.Messages ?? new string[0]);
                // The imported files must be listed before the project is unloaded.
                importedFiles = project.GetImportedProjectList().ToArray();
            }
            finally
            {
                // Unloading and cleanup happen even if the query throws. The intermediate
                // directories are located from the values in loadTimeQuery.
                project.Unload();
                var cleaner = new ProjectLoadTempFileCleaner();
                cleaner.CleanProjectDirectory(projectDirectory);
                cleaner.CleanIntermediateOutputDirectories(projectDirectory, cleaner.GetIntermediateOutputDirectories(projectDirectory, loadTimeQuery, null));
            }

            // A missing item list yields no files, and relative paths are resolved against the
            // real project directory.
            Func<string, FilePath[]> files = name => (items.TryGetValue(name, out var paths) ? paths : new string[0]).Select(p => FilePath.FromAbsoluteOrRelativePath(p, projectDirectory)).ToArray();
            var frameworkDirectories = (items.TryGetValue("$TargetFrameworkDirectory", out var directories) ? directories : new string[0]).Select(d => DirectoryPath.FromAbsoluteOrRelativePath(d, projectDirectory)).ToArray();

            result.CodeFileDependencies.AddRange(files("Compile"));
            result.ContentFileDependencies.AddRange(files("Content"));
            result.NonCodeFileDependencies.AddRange(files("None").Concat(files("EmbeddedResource")));
            result.ImportDependencies.AddRange(importedFiles.Select(FilePath.FromAbsolutePath));
            // A reference counts as an SDK reference when it lies inside any target framework
            // directory. Build later uses this flag to split references into framework and
            // component ones.
            result.AssemblyReferences.AddRange(files("ReferencePath").Select(p => new AssemblyReferenceFile { Path = p, IsSDKReference = frameworkDirectories.Any(p.IsContainedInDirectory) }));
            result.ProjectReferences.AddRange(files("ProjectReference").Select(p => new AssemblyReferenceFile { Path = p }));
            result.PreBuildEventExists = values["PreBuildEvent"] != null;
            result.PostBuildEventExists = values["PostBuildEvent"] != null;
            result.TargetFramework = values["TargetFramework"];
            // The assets path is kept even when the file is missing; whether it exists is recorded
            // separately.
            if (values["ProjectAssetsFile"] != null)
            {
                result.ProjectAssetsJson = FilePath.FromAbsoluteOrRelativePath(values["ProjectAssetsFile"], projectDirectory);
                result.ProjectAssetsJsonExists = result.ProjectAssetsJson.Exists();
            }
            if (values["MSBuildProjectExtensionsPath"] != null)
            {
                var extensionsDirectory = DirectoryPath.FromAbsoluteOrRelativePath(values["MSBuildProjectExtensionsPath"], projectDirectory);
                // The names follow the project file name, for example "App.csproj.nuget.g.props"
                // and "App.csproj.nuget.g.targets"; a missing file leaves its result null.
                var propsFile = extensionsDirectory.GetFile(parameters.ProjectFilePath.GetFileName() + ".nuget.g.props");
                var targetsFile = extensionsDirectory.GetFile(parameters.ProjectFilePath.GetFileName() + ".nuget.g.targets");
                result.NugetPropsFile = propsFile.Exists() ? new NugetPropsFile(propsFile) : null;
                result.NugetTargetsFile = targetsFile.Exists() ? new NugetTargetsFile(targetsFile) : null;
            }

            // OutDir is preferred; OutputPath is used only when OutDir is unset or empty.
            var outputDirectory = values["OutDir"] ?? values["OutputPath"];
            loadOutput.ForegroundBuildOutputPath = outputDirectory == null ? null : DirectoryPath.FromAbsoluteOrRelativePath(outputDirectory, projectDirectory);
            loadOutput.AssemblyNameInBuildXml = values["AssemblyName"];
            // A key file is recorded only when SignAssembly is "true" (in any case) and a key file
            // is named.
            loadOutput.AssemblyKeyFileInBuildXml = string.Equals(values["SignAssembly"], "true", StringComparison.OrdinalIgnoreCase) && values["AssemblyOriginatorKeyFile"] != null ? FilePath.FromAbsoluteOrRelativePath(values["AssemblyOriginatorKeyFile"], projectDirectory) : null;
            loadOutput.MSBuildProcessorArchitecture = getProcessorArchitecture(values["PlatformTarget"], values["Prefer32Bit"]);
            loadOutput.DotNetCoreSdkVersion = values["NETCoreSdkVersion"] == null ? null : new DotNetCoreSdkVersion(values["NETCoreSdkVersion"]);
            loadOutput.NugetPackageDirectories = (items.TryGetValue("$NuGetPackageFolders", out var packageFolders) ? packageFolders : new string[0]).Select(DirectoryPath.FromAbsolutePath).ToArray();
            // Entries are split on ';' and then on '|'. For example, "tool|1.0;other" gives
            // ("tool", "1.0") and ("other", "") with both parts trimmed.
            loadOutput.DotNetCliToolReferences = (cliToolReferences ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(r => r.Split('|')).Select(r => new DotNetCliToolReference(r[0].Trim(), r.Length > 1 ? r[1].Trim() : string.Empty)).ToArray();
            // Only projects that take their items from the SDK's default globs (CPS projects) say
            // which files those globs leave out.
            loadOutput.ExcludedDefaultItems = string.Equals(values["EnableDefaultItems"], "true", StringComparison.OrdinalIgnoreCase)
                ? new ExcludedDefaultItems(new[] { "$DefaultItemExcludes", "$DefaultExcludesInProjectFolder" }.SelectMany(name => items.TryGetValue(name, out var patterns) ? patterns : new string[0]).ToArray())
                : null;
            loadOutput.PrepareForBuildDependsOn = values["PrepareForBuildDependsOn"];
            // The direct and transitive framework references are both split on ';' with empty
            // entries dropped, so an unset value gives an empty array.
            loadOutput.ExplicitlyAddedFrameworkReferences = (frameworkReferences ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            result.TransitiveFrameworkReferences = (transitiveFrameworkReferences ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            loadOutput.AfterMicrosoftNETSdkTargets = values["AfterMicrosoftNETSdkTargets"];
            loadOutput.CustomAfterMicrosoftCommonTargets = values["CustomAfterMicrosoftCommonTargets"];

            result.LoadTimeQueryResults.AddRange(declarations);
            // The factory order decides which platform wins. If no factory applies, First throws
            // InvalidOperationException.
            result.PlatformType = parameters.PlatformTypeFactories.First(f => f.CheckIfApplies()).CreatePlatformType();
            // This runs last, so the platform sees the fully filled result and the imported files.
            result.PlatformType.ProcessBuildAnalysisResult(loadTimeQuery, result, parameters, importedFiles);
            return result;
        }

        /// <summary>
        /// Runs in the engine: hashes the built assembly's members and surface, finds its tests by
        /// static analysis, instruments it and extracts its coverage report structure, on as many
        /// threads as the background task processor can spare; then the modules' instrumentation
        /// extensions see the instrumented assembly.
        /// </summary>
        public virtual void PerformPostProcessingOfBuiltAssembly(ComponentInstrumentationParameters instrumentationParameters, BuildOutput output, IBackgroundTaskProcessor backgroundTaskProcessor)
        {
            // The foreground path is the assembly's file name inside the foreground output
            // directory. Without a known foreground output path, it is the compiled path itself.
            var foregroundAssemblyPath = instrumentationParameters.LoadOutput?.ForegroundBuildOutputPath?.GetFile(output.CompiledAssemblyFilePath.GetFileName()) ?? output.CompiledAssemblyFilePath;
            var builtAssembly = new BuiltCilAssembly(output.CompiledAssemblyFilePath, output.AssemblyReferencesUsedDuringBuild ?? new FilePath[0], instrumentationParameters.InstrumentForPerformanceMeasurement, instrumentationParameters, foregroundAssemblyPath);
            try
            {
                // The RDI task runs only when both instrumentation and RDI are on. It is kept in a
                // variable so its index can be read once the tasks finish.
                var rdiTypeHandlingTask = instrumentationParameters.InstrumentAssembly && instrumentationParameters.EnableRdi ? new RdiTypeHandlingStrategyIdentificationTask() : null;
                // Method hashing, surface hashing and test discovery always run; the other tasks
                // depend on the parameters.
                var tasks = new List<ICilProcessingTask> { new CilMethodHashingTask(), new CilSurfaceHashingTask(), new CilTestDiscoveryTask() };
                if (instrumentationParameters.InstrumentAssembly)
                    tasks.Add(new CilInstrumentationTask());
                if (instrumentationParameters.ExtractCoverageReportStructure)
                    tasks.Add(new CilExtractCoverageReportStructureTask());
                if (rdiTypeHandlingTask != null)
                    tasks.Add(rdiTypeHandlingTask);

                // One capacity slot fewer than the number of tasks is requested; with six tasks it
                // asks for five.
                var reservedCapacity = backgroundTaskProcessor.TryReserveCapacity(tasks.Count - 1);
                try
                {
                    new ConcurrentCilTaskProcessor(tasks, builtAssembly, instrumentationParameters, output).ProcessTasks(reservedCapacity);
                }
                finally
                {
                    // The reserved capacity is released even if a task throws.
                    reservedCapacity.Release();
                }

                // The strategies are attached only when instrumentation produced output. The value
                // is null when the RDI task was not created.
                if (output.InstrumentationOutput != null)
                    output.InstrumentationOutput.RdiTypeHandlingStrategies = rdiTypeHandlingTask?.RdiTypeHandlingStrategyIndex;

                // Extensions run after every task has finished, on the assembly object held by
                // builtAssembly.
                foreach (var extension in instrumentationParameters.InstrumentationExtensions ?? new Common.ModuleManagement.ModuleExtensionReference[0])
                    ((IInstrumentationExtension)extension.GetInstance()).PerformPostInstrumentationTasks(builtAssembly.Assembly, output);
            }
            finally
            {
                // Cleanup runs on both success and failure.
                builtAssembly.CleanUp();
            }
        }

        private IBuildableProject createBuildableProject()
        {
            // Every call loads the assembly from its path and creates a new instance. Passing true
            // to GetType makes a missing type throw instead of returning null.
            return (IBuildableProject)Activator.CreateInstance(Assembly.LoadFrom(BuildableProjectAssemblyPath.AbsolutePath).GetType(BuildableProjectTypeName, true));
        }

        private static Dictionary<string, string> createGlobalProperties(string configuration, string platform, DirectoryPath solutionDirectory, string solutionName, string targetFramework, CustomVariable[] customBuildProperties)
        {
            // Keys ignore case, and NCrunch=1 is set on every build and analysis.
            var globalProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["NCrunch"] = "1" };
            if (!string.IsNullOrEmpty(configuration))
                globalProperties["Configuration"] = configuration;
            if (!string.IsNullOrEmpty(platform))
                globalProperties["Platform"] = platform;
            if (solutionDirectory != null)
                globalProperties["SolutionDir"] = withTrailingSeparator(solutionDirectory.AbsolutePath);
            if (!string.IsNullOrEmpty(solutionName))
                globalProperties["SolutionName"] = solutionName;
            if (!string.IsNullOrEmpty(targetFramework))
                globalProperties["TargetFramework"] = targetFramework;
            // Custom properties are applied last, so they replace earlier entries; a custom
            // "Configuration=Release" overrides the configuration argument.
            foreach (var property in customBuildProperties ?? new CustomVariable[0])
                globalProperties[property.VariableName] = property.Value;
            return globalProperties;
        }

        private static void addImport(ComponentBuildAnalysisResult result, string evaluatedPath, DirectoryPath projectDirectory)
        {
            // An empty evaluation, or a path to a file that does not exist, adds nothing.
            if (string.IsNullOrEmpty(evaluatedPath))
                return;
            var importFile = FilePath.FromAbsoluteOrRelativePath(evaluatedPath, projectDirectory);
            if (importFile.Exists())
                result.ImportDependencies.Add(importFile);
        }

        private static ProgrammingLanguage getLanguage(FilePath projectFilePath)
        {
            // Matching ignores case, so "App.CSPROJ" gives CSharp; any other extension gives
            // Unknown.
            switch (projectFilePath.GetExtension().ToLowerInvariant())
            {
                case "csproj": return ProgrammingLanguage.CSharp;
                case "vbproj": return ProgrammingLanguage.VisualBasic;
                case "fsproj": return ProgrammingLanguage.FSharp;
                case "vcxproj": return ProgrammingLanguage.CPlusPlus;
                default: return ProgrammingLanguage.Unknown;
            }
        }

        private static ProcessorArchitecture getProcessorArchitecture(string platformTarget, string prefer32Bit)
        {
            // Matching ignores case. A null or unknown target such as "AnyCPU" falls to
            // Prefer32Bit, giving AnyCPU32BitPreferred only when Prefer32Bit is "true".
            switch ((platformTarget ?? string.Empty).ToLowerInvariant())
            {
                case "x86": return ProcessorArchitecture.X86;
                case "x64": return ProcessorArchitecture.X64;
                case "arm": return ProcessorArchitecture.Arm;
                case "arm64": return ProcessorArchitecture.Arm64;
                default: return string.Equals(prefer32Bit, "true", StringComparison.OrdinalIgnoreCase) ? ProcessorArchitecture.AnyCPU32BitPreferred : ProcessorArchitecture.AnyCPU;
            }
        }

        private static string withTrailingSeparator(string directory)
        {
            // "C:\out" becomes "C:\out" plus the platform separator. A path already ending in
            // either slash is returned unchanged.
            return directory.EndsWith("\\") || directory.EndsWith("/") ? directory : directory + System.IO.Path.DirectorySeparatorChar;
        }
    }
}
