/*
 * Builds a SnapshotComponent for one project by running a build analysis in an external process
 * and turning its result into references, members, warnings and package data.
 * CreateComponentFromXml resets the per-load fields, creates the component and a
 * ComponentLoadTimeManipulator, then calls analyseComponentBuild, which fills references, members,
 * settings and package dependencies and records content directory dependencies. Next come
 * configured extra files, test framework selection, workspace checks and test-framework reference
 * adjustments, and then every ISnapshotComponentExtension sees the result. Exceptions thrown
 * inside that sequence are recorded as load errors on the returned component. The per-load state
 * lives in instance fields, so one instance serves one load at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nCrunch.Client.Model.ImpactDetection;
using nCrunch.Client.Settings;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.BuildManagement;
using nCrunch.Core.ComponentLoader;
using nCrunch.Core.Hashing;
using nCrunch.Core.ModuleManagement;
using nCrunch.Core.PlatformTypes;
using nCrunch.Core.PlatformTypes.DotNetClassic;
using nCrunch.Core.PlatformTypes.DotNetCore;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.Settings;
using nCrunch.Compiler;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.TestExecution;
using ProjectAssetsJson = nCrunch.Core.BuildManagement.ProjectAssetsJson;
using nCrunch.Compiler.PlatformTypes;

namespace nCrunch.Client.ComponentLoader
{
    /// <summary>
    /// Holds per-load state in its fields. Each call to CreateComponentFromXml overwrites that
    /// state before returning the component it built.
    /// </summary>
    public class SnapshotComponentLoader
    {
        private SnapshotComponent _component;
        private FilePath _projectFilePath;
        private DirectoryPath _projectDirectory;
        private DirectoryPath _solutionDirectory;
        /// <summary>
        /// Assigned near the end of analyseComponentBuild and read by addAdditionalFiles, so
        /// additional files can only be resolved after the analysis has completed.
        /// </summary>
        private IList<DirectoryPath> _contentDirectoryDependencies;
        private ParsedBuildXml _buildXml;
        private readonly IHashCache _hashCache;

        /// <summary>
        /// Collects existing files referenced from outside the solution during dependency analysis.
        /// They are copied into the component's SDKReferenceFiles once analysis returns.
        /// </summary>
        private HashSet<FilePath> _existingSDKReferenceFiles;

        private TaskObstructionMonitor _obstructionMonitor;

        private IDEDescriptor _ideDescriptor;
        private BuildEngineId _buildEngineId;
        /// <summary>
        /// Wraps the current component and is the channel through which members and load errors are
        /// added. It is shared with module extensions.
        /// </summary>
        private ComponentLoadTimeManipulator _manipulator;

        /// <summary>
        /// The hash cache and obstruction monitor come from the service locator once per loader.
        /// Every other dependency is fetched at the point of use.
        /// </summary>
        public SnapshotComponentLoader()
        {
            _hashCache = ServiceLocator.Get<IHashCache>();
            _obstructionMonitor = ServiceLocator.Get<TaskObstructionMonitor>();
        }
        
        public SnapshotComponent CreateComponentFromXml(FilePath projectFilePath, ParsedBuildXml projectXml, FilePath solutionFilePath, string[] additionalFilesToIncludeAtSolutionLevel, bool isLoadedFromFile,
                                                        IDEDescriptor ideDescriptor, BuildEngineId buildEngineId, ComponentUniqueName componentName, TaskSettings componentTaskSettings, Exception parseException,
                                                        string targetFrameworkForMsbuild, string visibleTargetFramework)
        {
            _ideDescriptor = ideDescriptor;
            // A per-component BuildSdk setting takes precedence over the engine id that was passed
            // in. The argument is used only when that setting yields null.
            _buildEngineId = componentTaskSettings.Get<BuildEngineId>(ServiceLocator.Get<CoreSettings>().BuildSdk) ?? buildEngineId;

            _solutionDirectory = solutionFilePath.Directory;
            _projectFilePath = projectFilePath;
            _projectDirectory = _projectFilePath.Directory;
            // Recreated on every load so SDK files from a previous project do not leak into this
            // component.
            _existingSDKReferenceFiles = new HashSet<FilePath>();
            _buildXml = projectXml;

            _component = new SnapshotComponent
            {
                ProjFilePath = projectFilePath,
                OriginalProjFilePathOnClient = projectFilePath,
                BuildXml = projectXml?.Xml,
                DteName = projectFilePath.GetExtensionlessFileName(),
                SolutionFilePath = solutionFilePath,
                IsLoadedFromFile = isLoadedFromFile,
                UniqueName = componentName,
                ILImpactDetectionEnabled = ServiceLocator.Get<ClientSettings>().ImpactDetectionMode.Get() == ImpactDetectionMode.CompareIL,
                Settings = componentTaskSettings,
                TargetFramework = targetFrameworkForMsbuild,
                VisibleTargetFramework = visibleTargetFramework
            };

            _manipulator = new ComponentLoadTimeManipulator(_component);

            // When the project XML failed to parse, analysis is skipped entirely and the component
            // carries only that error.
            if (parseException != null)
            {
                _manipulator.AddLoadError(parseException);
            }
            else
            {
                // Captured before analysis so the catch block can tell whether an assets-file
                // failure concerns a file that did not exist when the load started.
                var hadProjectAssetsJsonAtStart = _component.ProjFilePath.Directory.GetFile("obj\\project.assets.json").Exists();
                try
                {
                    // Resolves the effective build process architecture from the component's
                    // settings for the chosen build engine, and analysis runs with that
                    // architecture.
                    var processorArchitecture = _component.Settings.Get<EffectiveBuildProcessorArchitecture>(ServiceLocator.Get<CoreSettings>().BuildProcessArchitecture).GetEffectiveProcessorArchitecture(_buildEngineId);
                    var loadResult = analyseComponentBuild(processorArchitecture, targetFrameworkForMsbuild);

                    // Must follow analyseComponentBuild, because addDependenciesFromAnalysisBuild
                    // is what fills _existingSDKReferenceFiles.
                    _component.SDKReferenceFiles.AddRange(_existingSDKReferenceFiles);

                    addAdditionalFiles(additionalFilesToIncludeAtSolutionLevel);

                    // The selection has to be set before adjustDependenciesUsingTestFrameworks,
                    // which iterates its AllApplicableFrameworks.
                    _component.TestFrameworkSelection = TestFrameworkResolutionHelper.GetTestFrameworksSelectedByComponent(_component);
                    // Relies on LoadOutput and Members having been populated by the analysis and
                    // by addAdditionalFiles.
                    checkForDerivedFilesIncludedInWorkspace();
                    checkForProjectFileOnDifferentDrive();

                    adjustDependenciesUsingTestFrameworks();

                    // Each registered extension gets the finished component, the raw analysis
                    // result and the manipulator, so it can add members or errors of its own.
                    foreach (var extension in ModuleExtensionLocator.GetModuleExtensions<ISnapshotComponentExtension>())
                        extension.ProcessLoadedComponent(_component, loadResult, _manipulator);
                }
                catch (Exception ex)
                {
                    _manipulator.AddLoadError(ex);

                    // If the assets file was absent at start and the error text names it, the
                    // component still gets a ProjectAssetsJson entry flagged as missing. The true
                    // argument has the same meaning as the !ProjectAssetsJsonExists value used in
                    // analyseComponentBuild.
                    if (!hadProjectAssetsJsonAtStart && ex.ToString().Contains("project.assets.json"))
                        _component.ProjectAssetsJson = new ProjectAssetsJson(_component.ProjFilePath.Directory.GetFile("obj\\project.assets.json"), true);
                }
            }
            
            // Runs on both the parse-error path and the analysis path, so every recorded error
            // gets the same augmentation.
            augmentLoadErrors(_component.LoadErrors);

            return _component;
        }

        private void checkForProjectFileOnDifferentDrive()
        {
            // Compares path roots. For example, a project on D: inside a solution on C: receives
            // the distributed-processing warning.
            if (_component.ProjFilePath.Root != _component.SolutionFilePath.Root)
                _component.AddWarning(Warnings.DistributedProcessingNotSupported.Id);
        }

        private void checkForDerivedFilesIncludedInWorkspace()
        {
            // Without both an output path and an assembly name there is no output file to compare
            // against, so no check is made.
            if (_component.LoadOutput.ForegroundBuildOutputPath == null || _component.LoadOutput.AssemblyNameInBuildXml.IsEmptyOrNull())
                return;

            FilePath baseOutput;
            try
            {
                // Combines the output path and assembly name relative to the project directory.
                // For example, "bin\Debug" and "MyLib" give <projectDir>\bin\Debug\MyLib, which
                // becomes MyLib.exe and MyLib.dll below. If the path cannot be built, the check is
                // skipped.
                baseOutput = FilePath.FromRelativePath(_component.LoadOutput.ForegroundBuildOutputPath + "\\" + _component.LoadOutput.AssemblyNameInBuildXml, _projectDirectory);
            }
            catch
            {
                return;
            }

            var exeOutput = baseOutput.ChangeExtension("exe");
            var dllOutput = baseOutput.ChangeExtension("dll");

            // The first member that matches either output file adds the warning and ends the scan,
            // so the warning is added at most once.
            foreach (var member in _component.Members)
            {
                if (member.FilePath == dllOutput || member.FilePath == exeOutput)
                {
                    _component.AddWarning(Warnings.DerivedFilesIncludedInWorkspace.Id);
                    return;
                }
            }
        }

        /// <summary>
        /// Only errors whose message contains the OutputPath text are changed. Explanatory guidance
        /// is placed before the original message, which is kept in full.
        /// </summary>
        private void augmentLoadErrors(List<ComponentLoadError> loadErrors)
        {
            foreach (var outputPathLoadError in loadErrors.Where(l => l.ErrorMessage.Contains("The OutputPath property is not set")))
            {
                outputPathLoadError.ErrorMessage =
                    "NCrunch: This error is commonly caused by projects that are relying on the selected build configuration provided by the IDE in order to set the $(Platform) and $(Configuration) MSBuild  " +
                    "properties during a build.  Unless configured otherwise, NCrunch will normally use the default $(Configuration) and $(Platform) properties that are specified in a .proj file - thus in order " +
                    "for your project to  build with NCrunch it must be possible to build the project using command line MSBuild without needing to manually inject build properties.  You will most likely need to edit your .proj " +
                    "file to align its default  $(Configuration) and $(Platform) properties with the property groups provided in the file.  For more information about this problem please refer to " +
                    "https://docs.example/documentation/considerations-and-constraints_project-build-platform-and-configuration\n\n" +
                    outputPathLoadError.ErrorMessage;
            }
        }

        /// <summary>
        /// Gathers file specifiers from two sources. Per-project settings and content directories
        /// resolve relative to the project directory, and solution-level specifiers resolve
        /// relative to the solution directory. A null solution-level array counts as empty.
        /// </summary>
        private void addAdditionalFiles(string[] additionalFilesToIncludeAtSolutionLevel)
        {
            var additionalFilesToInclude = new List<FilePath>();
            var expressionsWithNoData = new List<string>();

            var fileSpecifiers = new List<string>(ServiceLocator.Get<ClientSettings>().AdditionalFilesToIncludeForProject.Get(_component.UniqueName).Values);
            // Each content directory becomes a recursive wildcard expression made of its absolute
            // path followed by "\**.*".
            fileSpecifiers.AddRange(_contentDirectoryDependencies.Select(d => d.AbsolutePath + "\\**.*"));

            resolveFilesToInclude(fileSpecifiers, additionalFilesToInclude, _projectDirectory, expressionsWithNoData);
            resolveFilesToInclude(new List<string>(additionalFilesToIncludeAtSolutionLevel ?? new string[0]), additionalFilesToInclude, _component.SolutionFilePath.Directory, expressionsWithNoData);

            // Distinct keeps a file that matches several expressions from being added as a member
            // more than once.
            foreach (var fileToInclude in additionalFilesToInclude.Distinct())
            {
                Logger.LogLine(LogVerbosity.Diagnostics, "Additional file resolved: " + fileToInclude);
                _manipulator.AddComponentMember(new ContentMember(_manipulator.GetMemberId(fileToInclude), fileToInclude));
            }

            // All specifiers that matched nothing are reported together in a single warning rather
            // than one warning each.
            if (expressionsWithNoData.Any())
                addInvalidIncludedFilesWarning(expressionsWithNoData);
        }

        private void addInvalidIncludedFilesWarning(IList<string> expressionsWithNoData)
        {
            var expressionsText = new StringBuilder();

            // One expression per line in the warning's detail text.
            foreach (var expression in expressionsWithNoData)
                expressionsText.AppendLine(expression);

            _component.AddWarning(Warnings.InvalidIncludedFilesWarning.Id, expressionsText.ToString());
        }

        /// <summary>
        /// Appends into lists owned by the caller, so repeated calls accumulate into the same
        /// results. A specifier that resolves to zero files is recorded as having no data instead
        /// of raising an error.
        /// </summary>
        private void resolveFilesToInclude(List<string> fileSpecifiers, List<FilePath> individualFilesToInclude, DirectoryPath baseDir, List<string> expressionsWithNoData)
        {
            foreach (var fileSpecifier in fileSpecifiers)
            {
                var resolvedFiles = baseDir.ResolveFilesUsingExpression(fileSpecifier);
                if (resolvedFiles.Count == 0)
                    expressionsWithNoData.Add(fileSpecifier);
                else
                    individualFilesToInclude.AddRange(resolvedFiles);
            }
        }

        /// <summary>
        /// Copies the build reference's data and hashes the file only when it exists. A missing
        /// file yields a reference with a null hash.
        /// </summary>
        private AssemblyReference mapBuildAssemblyReferenceToAssemblyReference(AssemblyReferenceFile buildReference)
        {
            return new AssemblyReference(buildReference)
            {
                Hash = buildReference.Path.Exists() ? _hashCache.GetHashForFile(buildReference.Path) : null
            };
        }

        /// <summary>
        /// Runs the analysis build out of process, then copies its results onto the component.
        /// Dependencies and members are added first, then warnings, transitive framework references
        /// and configured dependencies, then load output, platform type and package data. The order
        /// matters because later steps read component state set by earlier ones.
        /// </summary>
        private ComponentBuildAnalysisResult analyseComponentBuild(EffectiveProcessorArchitecture buildProcessorArchitecture, string targetFrameworkForMSBuild)
        {
            // Blocks the calling thread until the obstruction monitor allows build work to
            // proceed.
            _obstructionMonitor.HoldBuildThreadUntilExecutionIsAllowed();

            Logger.LogLine(LogVerbosity.Standard, "Loading project: " + _projectFilePath + " using target framework: " + targetFrameworkForMSBuild.ToStringWithNullTolerance());

            var coreSettings = ServiceLocator.Get<CoreSettings>();
            var customVariables = _component.Settings.Get<CustomVariable[]>(coreSettings.CustomBuildProperties);

            var buildProcessLauncher = ServiceLocator.Get<IBuildProcessLauncher>();

            Logger.LogLine(LogVerbosity.Diagnostics, "Build analysis xml: \r\n" + _component.BuildXml.Xml);
            // Gathers everything the external analysis needs: the project file and XML,
            // configuration and platform overrides, solution location, import expressions,
            // architecture, engine, target framework, custom properties and the platform type
            // factories to try.
            var loadParameters = new ComponentLoadParameters
            {
                AllowedCpuCores = CpuCoreAllocator.CoresAllocatedToCurrentThread,
                ProjectFilePath = _projectFilePath,
                BuildXml = _component.BuildXml,
                UseBuildConfiguration = _component.Settings.Get<string>(coreSettings.UseBuildConfiguration),
                UseBuildPlatform = _component.Settings.Get<string>(coreSettings.UseBuildPlatform),
                SolutionDir = _component.SolutionFilePath.Directory,
                SolutionName = _component.SolutionFilePath.GetExtensionlessFileName(),
                ImportExpressionsToEvaluate = _buildXml.ImportExpressions,
                BuildProcessEffectiveProcessorArchitecture = buildProcessorArchitecture,
                BuildEngineId = _buildEngineId,
                TargetFramework = targetFrameworkForMSBuild,
                CustomBuildProperties = customVariables,
                PlatformTypeFactories = new IPlatformTypeFactory[] { new NetCoreVNextPlatformTypeFactory(), new DotNetCorePlatformTypeFactory(), new DotNetClassicPlatformTypeFactory() },
                BuildLogVerbosity = _component.Settings.Get<MSBuildLogVerbosity>(coreSettings.BuildLogVerbosity),
            };

            var customEnvVariables = ServiceLocator.Get<ClientSettings>().CustomEnvironmentVariables.Get().ToList();

            // Extensions that declare no load-time query return null, and WhereNotNull drops those
            // entries.
            loadParameters.LoadTimeQueryDeclarations = ModuleExtensionLocator.GetModuleExtensions<ISnapshotComponentExtension>()
                .Select(e => e.GetLoadTimeQueryDeclaration())
                .WhereNotNull()
                .ToArray();

            var loadResult = buildProcessLauncher.AnalyseComponentBuildInExternalProcess(loadParameters, customEnvVariables, _ideDescriptor);

            // When build logging is enabled, the analysed XML is written as a UTF-8 file beside
            // the project file.
            if (_component.Settings.Get<bool>(coreSettings.WriteBuildLog))
            {
                _component.ProjFilePath.Directory.GetFile("NCrunch." + _projectFilePath.GetExtensionlessFileName() + "_AnalysisBuild.xml").WriteContent(_component.BuildXml.Xml, Encoding.UTF8, false);
            }

            // Replaces the target framework passed in with the one the analysis actually used.
            _component.TargetFramework = loadResult.TargetFramework;

            if (loadResult.LoadOutput.NugetPackageDirectories != null)
            {
                // Each package directory reported by the analysis is registered before package
                // dependencies are resolved further down.
                foreach (var packageDirectory in loadResult.LoadOutput.NugetPackageDirectories)
                    UserNugetPackageDependency.EnsureNugetPackageDirectoryIsRegistered(packageDirectory);
            }

            addDependenciesFromAnalysisBuild(loadResult);
            addWarningsFromAnalysisBuild(loadResult);

            addTransitiveFrameworkReferencesFromAnalysisBuild(loadResult);

            // Configured implicit and copied dependencies are added after the analysed project
            // references, so both kinds end up in ProjectReferences.
            addImplicitAndCopiedDependencies();

            Logger.LogLine(LogVerbosity.Diagnostics, $"MSBuild outputs: OutputPath '{loadResult.LoadOutput.ForegroundBuildOutputPath}', AssemblyName '{loadResult.LoadOutput.AssemblyNameInBuildXml}'");
            _component.LoadOutput = loadResult.LoadOutput;
            _component.PlatformType = (ICorePlatformType)loadResult.PlatformType;

            var dotNetClassicPlatformType = _component.PlatformType as DotNetClassicPlatformType;
            // A classic .NET platform type that still needs its version parsed takes the
            // ToolsVersion from the project XML.
            if (dotNetClassicPlatformType != null && dotNetClassicPlatformType.FrameworkVersion == DotNetClassicFrameworkVersion.ToolsParserNecessary)
                dotNetClassicPlatformType.FrameworkVersion = _buildXml.ToolsVersion;

            if (loadResult.ProjectAssetsJson != null)
            {
                if (loadResult.ProjectAssetsJsonExists)
                    Logger.LogLine("Using project assets file at '" + loadResult.ProjectAssetsJson + "'");
                else
                    Logger.LogLine("Project assets file at '" + loadResult.ProjectAssetsJson + "' was not found during project load");

                // A missing assets file is still recorded, flagged as missing, and it is hashed
                // only when present.
                _component.ProjectAssetsJson = new ProjectAssetsJson(loadResult.ProjectAssetsJson, !loadResult.ProjectAssetsJsonExists);
                if (!_component.ProjectAssetsJson.IsMissing)
                    _component.ProjectAssetsJson.Hash = ServiceLocator.Get<IHashCache>().GetHashForFile(_component.ProjectAssetsJson.FilePathOnClient);

                // Package dependencies from the assets file, the platform type and the CLI tool
                // references are merged, then deduplicated before they are stored on the
                // component.
                var packageDependencies = _component.ProjectAssetsJson.ParsePackageDependencies();
                foreach (var p in packageDependencies)
                    Logger.LogLine(LogVerbosity.Diagnostics, "Identified project.assets.json package dependency: " + p);

                var platformPackageDependencies = _component.PlatformType.GetRequiredPackageDependencies(_component);
                foreach (var p in platformPackageDependencies)
                    Logger.LogLine(LogVerbosity.Diagnostics, "Identified platform package dependency: " + p);

                packageDependencies.AddRange(platformPackageDependencies);

                var cliPackageReferences = _component.LoadOutput.DotNetCliToolReferences.Select(c => UserNugetPackageDependency.GetFromCache(c.Name, c.Version));
                foreach (var p in cliPackageReferences)
                    Logger.LogLine(LogVerbosity.Diagnostics, "Identified DotNet CLI Tool package dependency: " + p);

                packageDependencies.AddRange(cliPackageReferences);

                _component.UserNugetPackageDependencies = packageDependencies.Distinct().ToList();

                // Both steps depend on UserNugetPackageDependencies and LoadOutput, which were
                // assigned above, so they must run after those assignments.
                addWarningsFromUserNugetPackages();
                addPossibleGlobalJsonFiles();
            }

            _component.NugetPropsFile = loadResult.NugetPropsFile;
            _component.NugetTargetsFile = loadResult.NugetTargetsFile;

            _component.RestrictToString = ServiceLocator.Get<CoreSettings>().RestrictToStringUsage.Get();

            _component.BuildEngineId = _buildEngineId;

            // Only primary references are passed to the proxy locator. Related files added
            // alongside references are excluded.
            _component.AutoDetectedProxyProcessPath = ServiceLocator.Get<IProxyTestProcessLocator>().LocateProxyProcess(_component.AssemblyReferences.Where(r => !r.IsRelated).Select(r => r.File.Path).ToArray());

            _contentDirectoryDependencies = loadResult.ContentDirectoryDependencies;

            // Runs last because it rewrites LoadOutput, which was assigned above.
            adjustAnyAbsoluteOutputPath();

            return loadResult;
        }

        /// <summary>
        /// Promotes transitive framework references that are not also explicit. The comparison
        /// ignores case, so a transitive "Microsoft.AspNetCore.App" is not promoted when
        /// "microsoft.aspnetcore.app" is listed explicitly. An empty list returns at once.
        /// </summary>
        private void addTransitiveFrameworkReferencesFromAnalysisBuild(ComponentBuildAnalysisResult analysisResult)
        {
            if (analysisResult.TransitiveFrameworkReferences.Length == 0)
                return;

            foreach (var transitiveFrameworkReference in analysisResult.TransitiveFrameworkReferences)
            {
                if (!analysisResult.LoadOutput.ExplicitlyAddedFrameworkReferences.Any(t => t.Equals(transitiveFrameworkReference, StringComparison.OrdinalIgnoreCase)))
                {
                    Logger.LogLine("Promoting TransitiveFrameworkReference '" + transitiveFrameworkReference + "' to FrameworkReference");
                    _component.PromotedTransitiveFrameworkReferences.Add(transitiveFrameworkReference);
                }
            }
        }

        /// <summary>
        /// Walks from the project directory up to its root and adds every global.json it finds. For
        /// C:\src\app\proj that means proj, app, src and C:\. The walk stops at a UNC root or when
        /// there is no parent directory.
        /// </summary>
        private void addPossibleGlobalJsonFiles()
        {
            var directory = _component.ProjFilePath.Directory;
            do
            {
                var globalJsonFile = directory.GetFile("global.json");
                if (globalJsonFile.Exists())
                {
                    var member = new ContentMember(_manipulator.GetMemberId(globalJsonFile), globalJsonFile);
                    _manipulator.AddComponentMember(member);
                }

                var nextDirectory = directory.IsUncRoot ? null : directory.Directory;
                directory = nextDirectory;
            } while (directory != null);
        }

        /// <summary>
        /// An output path on a different root than the project is replaced with the project's bin
        /// directory and marked as overridden. For example, D:\out for a project on C: becomes
        /// &lt;projectDir&gt;\bin.
        /// </summary>
        private void adjustAnyAbsoluteOutputPath()
        {
            if (_component.LoadOutput.ForegroundBuildOutputPath != null && _component.LoadOutput.ForegroundBuildOutputPath.Root != _component.ProjFilePath.Root)
            {
                _component.LoadOutput.ForegroundBuildOutputPath = _component.ProjFilePath.Directory.GetDirectory(@"bin");
                _component.LoadOutput.OutputDirIsOverridden = true;
            }
        }

        private void addWarningsFromAnalysisBuild(ComponentBuildAnalysisResult analysisResult)
        {
            var coreSettings = ServiceLocator.Get<CoreSettings>();

            // A pre-build or post-build event that exists but is disabled in the settings produces
            // a warning, so the user knows it will not run.
            if (analysisResult.PreBuildEventExists && !_component.Settings.Get<bool>(coreSettings.RunPreBuildEvents))
                _component.AddWarning(Warnings.PreBuildEventDisabled.Id);

            if (analysisResult.PostBuildEventExists && !_component.Settings.Get<bool>(coreSettings.RunPostBuildEvents))
                _component.AddWarning(Warnings.PostBuildEventDisabled.Id);

            // Matches on file name without extension, so for example xunit.dll triggers the
            // warning while xunit.core.dll does not.
            if (analysisResult.AssemblyReferences.Any(a => a.Path.HasSameExtensionlessFileName("xunit") || a.Path.HasSameExtensionlessFileName("mbunit")))
                _component.AddWarning(Warnings.MbUnitXunitNotSupportedInThisEnvironment.Id);
        }

        /// <summary>
        /// Adds warnings based on packages and CLI tools. A TestHost package on a .NET Core
        /// platform also forces referenced assemblies to exist in the workspace.
        /// </summary>
        private void addWarningsFromUserNugetPackages()
        {
            if (_component.PlatformType is DotNetCorePlatformType)
            {
                if (_component.UserNugetPackageDependencies.Any(p => p.PackageName.CompareCaseInsensitive("Microsoft.AspNetCore.TestHost")))
                {
                    _component.AddWarning(Warnings.AspNetTestHostCompatibility.Id);
                    _component.ReferencedAssembliesMustExistInWorkspace = true;
                }
            }

            // A CLI tool version containing range characters, such as "[1.0,2.0)", produces a
            // warning instead of being treated as an exact version.
            if (_component.LoadOutput.DotNetCliToolReferences.Any(c => c.Version.Any(v => v == '(' || v == ')' || v == '[' || v == ']' || v == ',')))
                _component.AddWarning(Warnings.DotNetCliReferenceVersionSelector.Id);

            // Xamarin packages produce a warning only when the SDK is below major version 6 or its
            // version is unknown.
            if (_component.UserNugetPackageDependencies.Any(p => p.PackageName.StartsWith("Xamarin.")) && !isNet6OrAbove())
            {
                _component.AddWarning(Warnings.XamarinNotSupported.Id);
            }

            if (_component.UserNugetPackageDependencies.Any(p => p.PackageName.StartsWith("Microsoft.Net.Compilers")))
            {
                _component.AddWarning(Warnings.MicrosoftNetCompilersNotSupported.Id);
            }
        }

        private bool isNet6OrAbove()
        {
            // A null SDK version counts as below 6.
            return _component.LoadOutput.DotNetCoreSdkVersion != null && _component.LoadOutput.DotNetCoreSdkVersion.GetMajorVersion() >= 6;
        }

        /// <summary>
        /// Implicit dependencies are added as non-copied. Copied dependencies also set
        /// ReferencedAssembliesMustExistInWorkspace, but only when there is at least one.
        /// </summary>
        private void addImplicitAndCopiedDependencies()
        {
            addConfiguredProjectDependencies(ServiceLocator.Get<ClientSettings>().ImplicitProjectDependencyPathsRelativeToSolutionDirectory.Get(_component.UniqueName).ProjectDependencies, false);

            var copiedReferences = ServiceLocator.Get<ClientSettings>().CopiedProjectDependencyPathsRelativeToSolutionDirectory.Get(_component.UniqueName).ProjectDependencies;
            if (copiedReferences.Any())
            {
                _component.ReferencedAssembliesMustExistInWorkspace = true;
                addConfiguredProjectDependencies(copiedReferences, true);
            }
        }

        /// <summary>
        /// Each configured path is resolved relative to the solution directory, hashed and added to
        /// ProjectReferences, not to AssemblyReferences.
        /// </summary>
        private void addConfiguredProjectDependencies(ProjectDependencies newDependencies, bool isCopiedReference)
        {
            foreach (var implicitDependency in newDependencies)
            {
                var filePath = FilePath.FromRelativePath(implicitDependency.Name, _component.SolutionFilePath.Directory);

                var reference = new AssemblyReference(new AssemblyReferenceFile
                {
                    Path = filePath,
                    IsImplicitReference = true,
                    SpecifiedTargetFrameworks = implicitDependency.TargetFramework,
                    IsCopiedReference = isCopiedReference
                });
                reference.Hash = _hashCache.GetHashForFile(filePath);

                _component.ProjectReferences.Add(reference);
                Logger.LogLine(LogVerbosity.Diagnostics, "Implicit/copied project reference resolved from project configuration: " + reference);
            }
        }

        private void adjustDependenciesUsingTestFrameworks()
        {
            // Snapshots the current reference paths so that, after the frameworks have run, only
            // the paths they added are treated as new.
            var existingReferences = _component.AssemblyReferences.Select(a => a.File.Path).ToHashSet();

            var referenceFiles = _component.AssemblyReferences.Select(a => a.File).ToList();
            var memberFilePaths = _component.Members.OfType<ContentMember>().Select(c => c.FilePath).ToList();

            foreach (var selectedFramework in _component.TestFrameworkSelection.AllApplicableFrameworks)
            {
                // Each applicable framework type is instantiated through Activator, so it needs a
                // public parameterless constructor. It may add entries to referenceFiles, and it
                // sees the content member paths.
                var frameworkInstance = (ITestFramework)Activator.CreateInstance(selectedFramework.FrameworkType.ResolvedType);
                frameworkInstance.AdjustAssemblyReferences(referenceFiles, memberFilePaths);
            }

            // Files that a framework added and whose paths were not already referenced become new
            // assembly references, hashed through the same mapping as analysed references.
            foreach (var referenceFile in referenceFiles.Where(d => !existingReferences.Contains(d.Path)))
            {
                Logger.LogLine(LogVerbosity.Diagnostics, "Reference resolved as test framework dependency: " + referenceFile);
                _component.AssemblyReferences.Add(mapBuildAssemblyReferenceToAssemblyReference(referenceFile));
            }
        }

        /// <summary>
        /// Turns the analysis result into component references and members. It also collects
        /// existing files that lie outside the solution as SDK reference files.
        /// </summary>
        private void addDependenciesFromAnalysisBuild(ComponentBuildAnalysisResult analysisResult)
        {
            foreach (var assemblyReference in analysisResult.AssemblyReferences)
            {
                assemblyReference.Path = assemblyReference.Path;
                Logger.LogLine(LogVerbosity.Diagnostics, "Reference resolved: " + assemblyReference);
                var addedReference = mapBuildAssemblyReferenceToAssemblyReference(assemblyReference);
                _component.AssemblyReferences.Add(addedReference);
                // Each related file other than the reference itself becomes an extra reference
                // flagged IsRelated. It carries cloned metadata and its own hash.
                foreach (var relatedFile in assemblyReference.Path.GetRelatedFiles())
                {
                    if (relatedFile != assemblyReference.Path)
                    {
                        var relatedFileReferenceFile = addedReference.File.Clone();
                        relatedFileReferenceFile.Path = relatedFile;
                        var relatedReference = new AssemblyReference(relatedFileReferenceFile)
                        {
                            Hash = _hashCache.GetHashForFile(relatedFile),
                            IsRelated = true
                        };
                        _component.AssemblyReferences.Add(relatedReference);
                    }
                }
            }

            // Code files outside the solution are skipped, and the remaining ones are added in
            // sorted path order.
            foreach (var member in analysisResult.CodeFileDependencies.Where(d => !isOutsideSolution(d, analysisResult.LoadOutput.NugetPackageDirectories)).OrderBy(c => c))
            {
                Logger.LogLine(LogVerbosity.Diagnostics, "Code file resolved: " + member);
                _manipulator.AddComponentMember(new CodeMember(_manipulator.GetMemberId(member), member));
            }

            foreach (var member in analysisResult.NonCodeFileDependencies.Where(d => !isOutsideSolution(d, analysisResult.LoadOutput.NugetPackageDirectories)))
            {
                Logger.LogLine(LogVerbosity.Diagnostics, "Non-code file resolved: " + member);
                _manipulator.AddComponentMember(new ContentMember(_manipulator.GetMemberId(member), member));
            }

            foreach (var member in analysisResult.ContentFileDependencies.Where(d => !isOutsideSolution(d, analysisResult.LoadOutput.NugetPackageDirectories)))
            {
                // Razor content files are treated as code members. All other content files are
                // marked as build content items.
                if (member.HasExtension("razor"))
                {
                    Logger.LogLine(LogVerbosity.Diagnostics, "Razor code file resolved: " + member);
                    _manipulator.AddComponentMember(new CodeMember(_manipulator.GetMemberId(member), member));
                }
                else
                {
                    Logger.LogLine(LogVerbosity.Diagnostics, "Content file resolved: " + member);
                    _manipulator.AddComponentMember(new ContentMember(_manipulator.GetMemberId(member), member)
                    {
                        IsContentItemInBuild = true
                    });
                }
            }

            foreach (var projectReference in analysisResult.ProjectReferences)
            {
                Logger.LogLine(LogVerbosity.Diagnostics, "Project reference resolved: " + projectReference);
                _component.ProjectReferences.Add(mapBuildAssemblyReferenceToAssemblyReference(projectReference));
            }

            var nugetPackagesDir = _solutionDirectory.GetDirectory("packages");
            // Duplicate import paths are collapsed before processing, so each import file is
            // handled once.
            foreach (var member in analysisResult.ImportDependencies.Where(d => !isOutsideSolution(d, analysisResult.LoadOutput.NugetPackageDirectories)).Distinct())
            {
                // When auto-detection is on and the import lies under the solution's packages
                // folder, every file of that package is added as a member.
                if (ServiceLocator.Get<ClientSettings>().AutoDetectNugetBuildDependencies.Get(_component.UniqueName) && member.IsContainedInDirectory(nugetPackagesDir))
                    addEntireImportedNugetPackage(member, nugetPackagesDir);

                // Imports that the IDE supplies from memory are neither recorded nor added as
                // members, and their task files are not scanned.
                if (!isIncludedThroughIDEMemory(member))
                {
                    _component.ImportDependencies.Add(member);
                    _manipulator.AddComponentMember(new ContentMember(_manipulator.GetMemberId(member), member));
                    addTasksDeclaredInImportFile(member, analysisResult.LoadOutput.NugetPackageDirectories);
                }
            }

            // Every import, non-code, code or assembly file outside the solution that exists on
            // disk is kept as an SDK reference file.
            foreach (var file in analysisResult.ImportDependencies.Concat(analysisResult.NonCodeFileDependencies).Concat(analysisResult.CodeFileDependencies).Concat(analysisResult.AssemblyReferences.Select(r => r.Path)).Where(f => isOutsideSolution(f, analysisResult.LoadOutput.NugetPackageDirectories)))
            {
                if (file.Exists())
                    _existingSDKReferenceFiles.Add(file);
            }

            var dotEditorConfig = _solutionDirectory.GetFile(".editorconfig");
            if (dotEditorConfig.Exists())
            {
                _manipulator.AddComponentMember(new ContentMember(_manipulator.GetMemberId(dotEditorConfig), dotEditorConfig));
            }

            if (analysisResult.ProjectAssetsJson != null)
            {
                // Looks beside the assets file for a file named after the project file, for
                // example App.csproj.nuget.dgspec.json.
                var dgSpecFile = analysisResult.ProjectAssetsJson.Directory.GetFile(_component.ProjFilePath.GetFileName() + ".nuget.dgspec.json");
                if (dgSpecFile.Exists())
                {
                    _manipulator.AddComponentMember(new ContentMember(_manipulator.GetMemberId(dgSpecFile), dgSpecFile));
                }
            }
        }

        private bool isIncludedThroughIDEMemory(FilePath importFile)
        {
            return _component.BuildXml.InMemoryBuildImports.Any(s => s.ImportFilePath == importFile);
        }

        /// <summary>
        /// The package name is the first path segment below the packages folder. With packages at
        /// C:\sln\packages and an import at C:\sln\packages\Foo.1.2.0\build\Foo.targets, the name
        /// is "Foo.1.2.0", and every file under that directory becomes a member.
        /// </summary>
        private void addEntireImportedNugetPackage(FilePath importedFile, DirectoryPath nugetPackagesDir)
        {
            var nugetPackageName = importedFile.AbsolutePath.Substring(nugetPackagesDir.AbsolutePath.Length + 1).GetAllTextBeforeSubstring("\\");
            var nugetPackageDir = nugetPackagesDir.GetDirectory(nugetPackageName);
            foreach (var packageFile in nugetPackageDir.GetAllFiles())
            {
                _manipulator.AddComponentMember(new ContentMember(_manipulator.GetMemberId(packageFile), packageFile));
            }
        }

        /// <summary>
        /// Order decides the result. A path inside the solution or project directory is always
        /// inside, even if it also sits in a package directory. After that, a system path, a
        /// different root or a package directory means outside, and anything else counts as inside.
        /// </summary>
        private bool isOutsideSolution(FilePath path, DirectoryPath[] nugetPackageDirectories)
        {
            if (path.IsContainedInDirectory(_solutionDirectory) || path.IsContainedInDirectory(_projectFilePath.Directory))
                return false;

            if (path.IsUnderSystemPath())
                return true;

            if (path.Root != _solutionDirectory.Root)
                return true;

            if (nugetPackageDirectories != null)
            {
                foreach (var directory in nugetPackageDirectories)
                {
                    if (path.IsContainedInDirectory(directory))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Parses an import file and adds each task file it may use that exists and is inside the
        /// solution. MSBuildThisFile-style properties are resolved against the import's own
        /// location first. A missing import file adds nothing.
        /// </summary>
        private void addTasksDeclaredInImportFile(FilePath importFilePath, DirectoryPath[] nugetPackageDirectories)
        {
            if (!importFilePath.Exists())
                return;

            try
            {
                var xml = new ParsedBuildXml(new BuildXml(importFilePath.ReadContentAsString(Encoding.UTF8), null));
                foreach (var file in MSBuildThisFilePropertyResolver.ResolveMSBuildThisFileProperties(xml.PossibleUsedTaskFiles, importFilePath))
                {
                    // A task file entry that fails to resolve is skipped, and the remaining
                    // entries are still processed.
                    try
                    {
                        var taskFilePath = FilePath.FromAbsoluteOrRelativePath(file, importFilePath.Directory);
                        if (taskFilePath.Exists() && !isOutsideSolution(taskFilePath, nugetPackageDirectories))
                        {
                            _manipulator.AddComponentMember(new ContentMember(_manipulator.GetMemberId(taskFilePath), taskFilePath));
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure is rethrown with the import path added. CreateComponentFromXml
                // then records it as a load error.
                throw new Exception("An exception was thrown while trying to process the import file: " + importFilePath + " ... " + ex);
            }
        }
    }
}
