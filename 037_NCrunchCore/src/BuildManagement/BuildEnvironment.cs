/*
 * Builds one snapshot component and stores the result on it. Build acquires a workspace, builds a
 * source line map from the component's code files and maps its references. It then launches the
 * compile in an external process and post-processes the built assembly inside the engine.
 * Afterwards it copies referenced files, adjusts references from what the build actually used, and
 * assigns the finished BuildOutput to the component's LocalBuildOutput. Build fills per-call
 * fields that the private helpers read, so the helpers only give meaningful results while a Build
 * call is in progress.
 */
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler;
using nCrunch.Compiler.CapacityAllocation;
using nCrunch.Compiler.InlineDirectives;
using nCrunch.Compiler.Workspacing;
using nCrunch.Core.Grid;
using nCrunch.Core.PlatformTypes;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;
using nCrunch.Core.TestManagement;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.TestExecution;
using nCrunch.TestExecution.PlatformTypes;
using nCrunch.TestRuntime.DotNetCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using nCrunch.Core.ModuleManagement;

namespace nCrunch.Core.BuildManagement
{
	/// <summary>
	/// Each Build call overwrites the three per-build fields below, so an instance handles one
	/// build at a time.
	/// </summary>
	public class BuildEnvironment : IBuildEnvironment
	{
		private static readonly ISnapshotComponentBuildTimeExtension[] _noExtensions = new ISnapshotComponentBuildTimeExtension[]{};

		/// <summary>
		/// Created fresh by each Build and filled by addCodeFilesToCoverageMap before compiling. It
		/// is handed to instrumentation and later attached to a successful output.
		/// </summary>
		private ComponentSourceLineMap _sourceLineMap;
		/// <summary>
		/// Resolved once at construction; every other service is looked up from ServiceLocator on
		/// each Build call.
		/// </summary>
		private readonly IErrorHandler _errorHandler;
		/// <summary>
		/// Components this build compiles against. createMemberFilePathMap reads their compiled
		/// files, so each one needs a LocalBuildOutput.
		/// </summary>
		private IList<ComponentReference> _referencedComponents;
		private SnapshotComponent _snapshotComponentToBuild;

		public BuildEnvironment()
		{
			_errorHandler = ServiceLocator.Get<IErrorHandler>();
		}

		/// <summary>
		/// Ends early without an external build in two cases. Workspace errors replace
		/// LocalBuildOutput with an output holding only those errors. A missing dependency assembly
		/// only logs an error and leaves the previous LocalBuildOutput untouched. A null result
		/// from the external process also leaves it untouched.
		/// </summary>
		public void Build(SnapshotComponent snapshotComponentToBuild, IList<ComponentReference> referencedComponents, GridClientId gridClientId, IList<CustomVariable> customEnvironmentVariables, IPlatformBuildExtender extender, Guid taskId, GridClientDescription clientDescription, bool extractCoverageReportStructure)
		{
			// Covers the whole method, including the OnProcessBuildOutput handlers; the elapsed
			// time is stored as the last step.
			Stopwatch buildTime = new Stopwatch();
			buildTime.Start();

			CoreSettings settings = ServiceLocator.Get<CoreSettings>();
			_snapshotComponentToBuild = snapshotComponentToBuild;
			_referencedComponents = referencedComponents;
			// New for every build, so line numbers from an earlier build never leak into this one.
			_sourceLineMap = new ComponentSourceLineMap();

			Workspace workspace = null;
			// The lambda assigns the captured local, so workspace is only usable once
			// TrackActivity has run it.
			PerfTracker.Current.TrackActivity("Acquire workspace for project", () => workspace = ServiceLocator.Get<IWorkspaceManager>().GetWorkspaceForComponent(_snapshotComponentToBuild, gridClientId));
			// Errors are recorded in a new output rather than by throwing, so the component shows
			// the workspace failure instead of its previous result.
			if (workspace.Errors.Count > 0)
			{
				_snapshotComponentToBuild.LocalBuildOutput = new BuildOutput();
				_snapshotComponentToBuild.LocalBuildOutput.WorkspaceErrors.AddRange(workspace.Errors);
				return;
			}
			// Runs before the external build because instrumentation receives _sourceLineMap
			// through instrumentationParameters. A code file without content throws here, and that
			// exception propagates out of Build.
			addCodeFilesToCoverageMap();

			Logger.LogLine(LogVerbosity.Diagnostic, "Now building " + _snapshotComponentToBuild.DteName);
			Logger.LogLine("Project configuration is:");

			ReferencedAssemblySet referenceSet = null;
			PerfTracker.Current.TrackActivity("Map referenced assemblies in preparation for build", () => referenceSet = new ReferencedAssemblySet(_snapshotComponentToBuild, workspace, referencedComponents));
			// A null entry stands for a dependency that has no assembly, typically because its own
			// build failed, so compiling now would only produce misleading errors.
			if (referenceSet.DirectAssemblyReferences.Count(x => x == null) > 0)
			{
				_errorHandler.LogError("Cannot build " + _snapshotComponentToBuild.DteName + " because one of its dependencies is missing - check for build failures of dependencies", ErrorCategory.User);
				return;
			}

			// The external build runs against the workspace copy of the project file, not the
			// client's original.
			FilePath projFilePath = alignFilePathToWorkspace(_snapshotComponentToBuild.ProjFilePath, workspace);

			Dictionary<MemberId, ParsedInlineDirectives> instrumentationDirectivesByCodeFileId = null;
			// Keyed by code member Id; ToDictionary throws if two code members share an Id.
			PerfTracker.Current.TrackActivity("Index instrumentation directives", () => instrumentationDirectivesByCodeFileId = snapshotComponentToBuild.Members.OfType<CodeMember>().ToDictionary(c => c.Id, c => c.InstrumentationDirectives));

			// Only assemblies that may change between builds are hashed: SDK references, related
			// references and grid-transferrable assemblies are skipped. Keys are file names
			// without extension, e.g. a reference at lib\Foo.dll is keyed "Foo", and a second
			// reference with the same name is dropped.
			Dictionary<string, Hash> hashesOfReferencedComponentAssemblies = _snapshotComponentToBuild.AssemblyReferences.Where(a => !a.File.IsSDKReference && !a.IsRelated && !a.File.IsGridTransferrableAssembly).ToDictionaryDiscardingDuplicates(r => r.File.Path.GetExtensionlessFileName(), r => r.Hash);
			foreach (KeyValuePair<string, Hash> entry in hashesOfReferencedComponentAssemblies)
				Logger.LogLine("Reference assembly '" + entry.Key + "' has hash: " + entry.Value);

			StaticReferenceAssemblyHashContainer staticReferenceAssemblyHashContainer = new StaticReferenceAssemblyHashContainer(hashesOfReferencedComponentAssemblies);

			foreach (InMemoryBuildImport inMemoryImport in _snapshotComponentToBuild.BuildXml.InMemoryBuildImports)
				Logger.LogLine("Using in-memory import: " + inMemoryImport.ImportFilePath);

			// One tracker is shared by the build parameters and the instrumentation parameters, so
			// both phases report into the same timings.
			PerfTracker perfTracker = new PerfTracker();
			
			// Every path that the external build resolves is aligned to the workspace, including
			// the project file, output path and key file. Original client paths are passed
			// alongside for reporting.
			ComponentBuildParameters parameters = new ComponentBuildParameters
			{
				AllowedCpuCores = CpuCoreAllocator.CoresAllocatedToCurrentThread,
				ProjectFilePath = projFilePath,
				OriginalProjectFilePathOnClient = _snapshotComponentToBuild.OriginalProjFilePathOnClient,
				AssemblyReferences = referenceSet.DirectAssemblyReferences,
				BuildXml = _snapshotComponentToBuild.BuildXml,
				CopyReferencedAssembliesToWorkspace = snapshotComponentToBuild.CopyReferencedAssembliesToWorkspaceDuringBuild,
				AssemblyKeyFile = identifyWorkspaceAlignedAssemblyKeyFile(snapshotComponentToBuild, workspace),
				UseBuildConfiguration = snapshotComponentToBuild.Settings.Get(settings.UseBuildConfiguration),
				UseBuildPlatform = snapshotComponentToBuild.Settings.Get(settings.UseBuildPlatform),
				RunPreBuildEvents = snapshotComponentToBuild.Settings.Get(settings.RunPreBuildEvents),
				RunPostBuildEvents = snapshotComponentToBuild.Settings.Get(settings.RunPostBuildEvents),
				MSBuildLogLevel = snapshotComponentToBuild.Settings.Get(settings.BuildLogVerbosity),
				OutputPathInBuildXml = alignDirectoryPathToWorkspace(snapshotComponentToBuild.LoadOutput.ForegroundBuildOutputPath, workspace),
				SolutionDir = workspace.SolutionDirectory,
				LinkedServerProject = findLinkedServerProject(snapshotComponentToBuild, referenceSet),
				OriginalSolutionPath = snapshotComponentToBuild.SolutionFilePath,
				OriginalProjectPath = snapshotComponentToBuild.ProjFilePath,
				OverrideOutputPath = snapshotComponentToBuild.LoadOutput.OutputDirIsOverridden,
				LoadOutput = snapshotComponentToBuild.LoadOutput,
				SolutionName = snapshotComponentToBuild.SolutionFilePath.GetExtensionlessFileName(),
				BuildProcessProcessorArchitecture = snapshotComponentToBuild.Settings.Get(settings.BuildProcessArchitecture).GetEffectiveProcessorArchitecture(snapshotComponentToBuild.BuildEngineId),
				WriteBuildLog = snapshotComponentToBuild.Settings.Get(settings.WriteBuildLog),
				PrepareForBuildDependsOn = snapshotComponentToBuild.LoadOutput.PrepareForBuildDependsOn,
				AfterMicrosoftNETSdkTargets = snapshotComponentToBuild.LoadOutput.AfterMicrosoftNETSdkTargets,
				CustomAfterMicrosoftCommonTargets = snapshotComponentToBuild.LoadOutput.CustomAfterMicrosoftCommonTargets,
				CustomBuildProperties = snapshotComponentToBuild.Settings.Get(settings.CustomBuildProperties),
				PlatformType = snapshotComponentToBuild.PlatformType,
				ProjectAssetsJson = snapshotComponentToBuild.ProjectAssetsJson?.ToCompiler(),
				NugetPropsFile = snapshotComponentToBuild.NugetPropsFile,
				NugetTargetsFile = snapshotComponentToBuild.NugetTargetsFile,
				TargetFramework = snapshotComponentToBuild.TargetFramework,
				PerfTracker = perfTracker,
				BuildTimeEvents = snapshotComponentToBuild.BuildTimeEvents,
				PromotedTransitiveFrameworkReferences = snapshotComponentToBuild.PromotedTransitiveFrameworkReferences.ToArray(),
				TaskLogId = LoggingHelper.TaskLogId,
				DotNetCoreSdkVersion = snapshotComponentToBuild.LoadOutput.DotNetCoreSdkVersion
			};

			// Translates workspace file paths back to client paths, for this component and for the
			// dependencies whose code can appear in its assembly. Dictionary.Add throws on a
			// duplicate key, so each workspace path is expected to belong to exactly one
			// component.
			Dictionary<FilePath, FilePath> orignialFilePathsByWorkspaceFilePath = new Dictionary<FilePath, FilePath>();
			foreach (ComponentReference component in _snapshotComponentToBuild.SnapshotComponentDependencies)
				foreach (KeyValuePair<FilePath, FilePath> entry in component.Component.LocalBuildOutput.Workspace.OriginalClientMemberFilePathsByWorkspaceFilePath)
					orignialFilePathsByWorkspaceFilePath.Add(entry.Key, entry.Value);
			// The current workspace's own paths are added after those of the dependencies.
			foreach (KeyValuePair<FilePath, FilePath> entry in workspace.OriginalClientMemberFilePathsByWorkspaceFilePath)
				orignialFilePathsByWorkspaceFilePath.Add(entry.Key, entry.Value);

			// Maps both client and workspace paths to member ids, so instrumentation can identify
			// a code file whichever path the compiler reports.
			Dictionary<FilePath, MemberId> memberLocations = createMemberFilePathMap(workspace);

			// Describes how the post-build step instruments the assembly. RdiDataTypeHandlers are
			// filled in later, only when post-processing actually runs.
			ComponentInstrumentationParameters instrumentationParameters = new ComponentInstrumentationParameters
			{
				InstrumentAssembly = _snapshotComponentToBuild.InstrumentAssembly,
				InstrumentationExtensions = ModuleExtensionLocator.GetModuleExtensionReferences<IInstrumentationExtension>().ToArray(),
				TestFrameworkSelection = _snapshotComponentToBuild.TestFrameworkSelection,
				ComponentUniqueName = _snapshotComponentToBuild.UniqueName,
				ComponentMappingId = _snapshotComponentToBuild.MappingId,
				CodeFileIdsByFilePath = memberLocations,
				CodeFilePathsByWorkspaceFilePath = orignialFilePathsByWorkspaceFilePath,
				InstrumentationDirectivesByCodeFileId = instrumentationDirectivesByCodeFileId,
				SourceLineMap = _sourceLineMap,
				AssemblyKeyFile = identifyWorkspaceAlignedAssemblyKeyFile(snapshotComponentToBuild, workspace),
				HashAssemblyMembers = snapshotComponentToBuild.ILImpactDetectionEnabled,
				InstrumentForClassCoverage = snapshotComponentToBuild.ILImpactDetectionEnabled,
				InstrumentForPerformanceMeasurement = snapshotComponentToBuild.Settings.Get(settings.AnalyseExecutionTimes),
				DetectStackOverflow = snapshotComponentToBuild.Settings.Get(settings.DetectStackOverflow),
				ControlThreadAffinity = CpuAffinityController.Instance.Api.ThreadAffinityControlRequired && settings.ControlCoresUsedForTestExecution.Get(),
				EnableRdi = snapshotComponentToBuild.Settings.Get(settings.EnableRdi),
				CollectControlFlow = snapshotComponentToBuild.Settings.Get(settings.CollectControlFlow),
				VerboseLogging = settings.LogVerbosity.Get() == LogVerbosity.Verbose,
				ProxyProcessIsActive = snapshotComponentToBuild.ProxyProcessPath != null,
				LoadOutput = snapshotComponentToBuild.LoadOutput,
				WorkspaceBasePath = ServiceLocator.Get<IWorkspaceAllocator>().GetWorkspaceBasePathForThisProcess(),
				ReferenceAssemblyHashContainer = staticReferenceAssemblyHashContainer,
				PlatformType = snapshotComponentToBuild.PlatformType,
				PerfTracker = perfTracker,
				ExtractCoverageReportStructure = extractCoverageReportStructure,
				OriginalProjFilePathOnClient = snapshotComponentToBuild.OriginalProjFilePathOnClient.Directory
			};

			// When a previous build produced an RDI structure, its data point and scope counts are
			// passed on as the expected counts for this build.
			if (snapshotComponentToBuild.LocalBuildOutput?.InstrumentationOutput?.RdiStructure != null)
			{
				instrumentationParameters.ExpectedRdiDataPointCount = snapshotComponentToBuild.LocalBuildOutput.InstrumentationOutput.RdiStructure.DataPoints.Count;
				instrumentationParameters.ExpectedRdiScopeCount = snapshotComponentToBuild.LocalBuildOutput.InstrumentationOutput.RdiStructure.StartingScopes.Count;
			}

			IBuildProcessLauncher buildProcessLauncher = ServiceLocator.Get<IBuildProcessLauncher>();
			// The compile happens in a separate build process chosen by BuildEngineId. A null
			// return means no conclusive result.
			BuildOutput output = buildProcessLauncher.BuildComponentInExternalProcess(parameters, snapshotComponentToBuild.BuildEngineId, gridClientId, customEnvironmentVariables, taskId, clientDescription, snapshotComponentToBuild.IdeDescriptor);
			if (output == null)
			{
				Logger.LogLine("Build was inconclusive for " + _snapshotComponentToBuild.DteName);
				// Returning here keeps the previous LocalBuildOutput, so an inconclusive build
				// does not wipe earlier results.
				return;
			}
			// Attached before any further processing because
			// ensureCompileErrorsAreUsingRelativePaths reads output.Workspace.
			output.Workspace = workspace;

			if (output.CanPerformPostProcessing)
			{
				// The same handler array is stored on the output and on the instrumentation
				// parameters, so the instrumented assembly and later consumers agree on the
				// handlers.
				output.RdiDataTypeHandlers = instrumentationParameters.RdiDataTypeHandlers = resolveRdiDataTypeHandlers();

				RemoteBuildRunner runner = new RemoteBuildRunner();
				// A failure in post-processing becomes a build error instead of an exception.
				// Build then carries on, and the error marks the compile as failed to the steps
				// below.
				try
				{
					output.PerfTracker.TrackActivity("Perform post-build processing on primary output assembly inside NCrunch engine", () => runner.PerformPostProcessingOfBuiltAssembly(instrumentationParameters, output, ServiceLocator.Get<IBackgroundTaskProcessor>()));
				}
				catch (Exception ex)
				{
					output.BuildErrors.Add(new ProjectBuildMessage { MessageText = "NCrunch has encountered an internal error: " + ex });
				}
			}

			// Missing files combine SDK reference files absent from disk with assemblies the
			// reference set could not resolve.
			identifyMissingSDKReferenceFiles(output);
			output.MissingFiles.AddRange(referenceSet.MissingAssemblies);

			output.AddWarningConditionally(Warnings.CopyReferencedAssembliesToWorkspaceIsOn, snapshotComponentToBuild.Settings.Get(settings.CopyReferencedAssembliesToWorkspace));
			// This warning applies only to .NET Core builds run under the LocalSystem account.
			output.AddWarningConditionally(Warnings.NetCoreNetStandardLocalSystem, parameters.PlatformType.PlatformType == PlatformType.NetCore && isThePrincipalTheLocalSystemAccount());
			output.AddWarningConditionally(Warnings.MSBuildLoggingIsImpactingBuildPerformance, parameters.MSBuildLogLevel > MSBuildLogVerbosity.Off);

			// Replaces the assumed references with the assemblies the build reports using, so
			// later test runs use the references that were actually resolved.
			FilePath[] assembliesUsedByBuild = getMostRelevantAssembliesUsedByBuild(output);
			output.PerfTracker.TrackActivity("Align assembly references using build output", () => referenceSet.AdjustAssemblyReferencesUsingReferencesOutputFromBuild(assembliesUsedByBuild, snapshotComponentToBuild.LoadOutput.NugetPackageDirectories));
			output.DirectAndIndirectAssemblyReferencesAdjustedByBuildOutput = referenceSet.DirectAndIndirectAssemblyReferencesAdjustedByBuildOutput;
			output.ApplicableTestFrameworkAssemblyFilePaths = referenceSet.ApplicableTestFrameworkAssemblyFilePaths;
			output.ImplicitAssemblyReferences = referenceSet.ImplicitlyReferencedAssemblyFilePaths;

			output.SourceLineMap = _sourceLineMap;

			addCompiledFilesToOutput(output, workspace);

			// Each build error is also logged as a user error, prefixed with the component name.
			foreach (ProjectBuildMessage error in output.BuildErrors)
				_errorHandler.LogError(_snapshotComponentToBuild.DteName + ": " + error, ErrorCategory.User);

			foreach (WorkspaceError workspaceError in workspace.Errors)
				output.WorkspaceErrors.Add(workspaceError);

			// Copying and the extender callback run only for a successful compile, because they
			// need a usable build output directory.
			if (!output.CompileHasFailed)
			{
				setCopiedFileOriginalFilePaths(output, workspace);
				copyReferencedFilesToBuildOutputDirectory(referencedComponents, output);

				extender?.ProcessSuccessfulBuildOutput(snapshotComponentToBuild, output, referencedComponents);
			}

			if (output.CompileHasFailed)
			{
				// Error paths are rewritten from the workspace back to the client project
				// directory so they point at the user's files.
				ensureCompileErrorsAreUsingRelativePaths(output);

				// This must run before LocalBuildOutput is replaced below. It keeps the previous
				// build's line map and discovered tests, so coverage and test lists stay usable
				// while the code does not compile.
				if (_snapshotComponentToBuild.LocalBuildOutput != null)
				{
					output.SourceLineMap = _snapshotComponentToBuild.LocalBuildOutput.SourceLineMap;
					output.DiscoveredTests = _snapshotComponentToBuild.LocalBuildOutput.DiscoveredTests;
				}
			}

			// From here on, LocalBuildOutput is the new output; prepareConfigFile depends on this
			// because it reads CompiledAssemblyFilePath from it.
			_snapshotComponentToBuild.LocalBuildOutput = output;

			if (!output.CompileHasFailed)
			{
				// Records each referenced component's surface hash at build time, keyed by unique
				// name; ToDictionary throws if two references share a unique name.
				output.SurfaceHashOfComponentsBuiltAgainst = referencedComponents.ToDictionary(x => x.Component.UniqueName, x => x.Component.LocalBuildOutput.AssemblySurfaceHash);

				// A config file is prepared only when at least one test framework applies.
				if (_snapshotComponentToBuild.TestFrameworkSelection.AllApplicableFrameworks.Length > 0)
				{
					output.PerfTracker.TrackActivity("Prepare .config file for selected test frameworks", () => output.ConfigFilePath = prepareConfigFile(_snapshotComponentToBuild.TestFrameworkSelection.AllApplicableFrameworks));
				}

				Logger.LogLine(LogVerbosity.Diagnostic, "Build was successful for " + output.CompiledAssemblyFilePath);
			}

			// Raised for both successful and failed compiles, but not for the early exits above.
			snapshotComponentToBuild.CoreEvents.OnProcessBuildOutput?.Invoke(snapshotComponentToBuild, output);

			buildTime.Stop();
			output.BuildTime = buildTime.Elapsed;
		}

		/// <summary>
		/// Collects handlers only from extensions that accept the current component. Sorting by
		/// CilTypeId keeps the array order independent of the order in which extensions are
		/// enumerated.
		/// </summary>
		private RegisteredRdiDataTypeHandler[] resolveRdiDataTypeHandlers()
		{
			List<RegisteredRdiDataTypeHandler> handlers = new List<RegisteredRdiDataTypeHandler>();
			foreach (IRdiDataTypeHandlerExtension extension in ModuleExtensionLocator.GetModuleExtensions<IRdiDataTypeHandlerExtension>())
			{
				if (extension.CheckIfComponentIsSupported(_snapshotComponentToBuild))
					handlers.AddRange(extension.GetRegisteredHandlers());
			}

			return handlers.OrderBy(h => h.CilTypeId).ToArray();
		}

		/// <summary>
		/// Disposes the identity after reading IsSystem.
		/// </summary>
		private static bool isThePrincipalTheLocalSystemAccount()
		{
			using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
				return identity.IsSystem;
		}

		/// <summary>
		/// Merges the two reference lists by lower-cased file name. If Foo.dll appears in both, the
		/// path from AssemblyReferencesNormallyCopiedDuringBuild wins, because that loop overwrites
		/// entries.
		/// </summary>
		private FilePath[] getMostRelevantAssembliesUsedByBuild(BuildOutput output)
		{
			// A null list is treated as empty. Duplicate names within this first list are
			// discarded.
			Dictionary<string, FilePath> combinedRelevantPaths = (output.AssemblyReferencesUsedDuringBuild ?? new FilePath[] {}).ToDictionaryDiscardingDuplicates(k => k.GetFileName().ToLower(), v => v);
			if (output.AssemblyReferencesNormallyCopiedDuringBuild != null)
			{
				foreach (FilePath path in output.AssemblyReferencesNormallyCopiedDuringBuild)
					combinedRelevantPaths[path.GetFileName().ToLower()] = path;
			}
			return combinedRelevantPaths.Values.ToArray();
		}

		/// <summary>
		/// Two independent copy phases. Referenced components' files are copied only when
		/// CopyReferencedAssembliesToWorkspaceDuringBuild is set, while forced-copy assemblies are
		/// always copied. Failures become workspace errors rather than exceptions.
		/// </summary>
		private void copyReferencedFilesToBuildOutputDirectory(IList<ComponentReference> referencedComponents, BuildOutput output)
		{
			if (_snapshotComponentToBuild.CopyReferencedAssembliesToWorkspaceDuringBuild)
			{
				try
				{
					// These are the target paths this component already copied itself. Files from
					// referenced components never replace them.
					HashSet<FilePath> filesCopiedForThisComponent = output.CopiedContentFilesByTargetFilePath.Values.Select(f => f.CopyTargetLocation).ToHashSet();
					copyResourceFilesFromReferencedComponents(output, referencedComponents, filesCopiedForThisComponent);
					copyAllOutputFilesFromCopiedReferencedComponents(output, referencedComponents, filesCopiedForThisComponent);
				}
				catch (Exception ex)
				{
					// A single failure stops the rest of this phase; what was already copied stays
					// in place.
					output.WorkspaceErrors.Add(new WorkspaceError { Message = ex.ToString() });
				}
			}

			List<FilePath> forceCopiedAssemblies = new List<FilePath>();
			// Each assembly has its own try block, so one failed copy does not stop the others. A
			// path is recorded only after its copy succeeds.
			foreach (AssemblyReference assembly in _snapshotComponentToBuild.AssemblyReferences.Where(a => a.File.IsForcedCopyToBuildOutputDirectory))
			{
				try
				{
					var destinationPath = output.BuildOutputDirectory.GetFile(assembly.File.Path.GetFileName(), false);
					assembly.File.Path.CopyTo(destinationPath, false);
					forceCopiedAssemblies.Add(destinationPath);
				}
				catch (Exception ex)
				{
					output.WorkspaceErrors.Add(new WorkspaceError { Message = ex.ToString() });
				}
			}
			output.AssembliesForcefullyCopiedToBuildOutputDirectory = forceCopiedAssemblies.ToArray();
		}

		/// <summary>
		/// Missing SDK reference files are reported, not treated as build errors.
		/// </summary>
		private void identifyMissingSDKReferenceFiles(BuildOutput output)
		{
			foreach (FilePath referencePath in _snapshotComponentToBuild.SDKReferenceFiles)
			{
				if (!referencePath.Exists())
					output.MissingFiles.Add(referencePath);
			}
		}

		/// <summary>
		/// Re-expresses a path from under the client project directory to under the workspace
		/// project base directory.
		/// </summary>
		private FilePath alignFilePathToWorkspace(FilePath filePath, Workspace workspace)
		{
			return filePath.Rebase(_snapshotComponentToBuild.ProjFilePath.Directory, workspace.ProjectBaseDirectory);
		}

		private DirectoryPath alignDirectoryPathToWorkspace(DirectoryPath directoryPath, Workspace workspace)
		{
			return directoryPath.Rebase(_snapshotComponentToBuild.ProjFilePath.Directory, workspace.ProjectBaseDirectory);
		}

		/// <summary>
		/// Returns null when signing is disabled by setting or when no key file is declared. A key
		/// file on a different root from the project cannot be rebased, so it is used as is; any
		/// other key file is aligned to the workspace.
		/// </summary>
		private FilePath identifyWorkspaceAlignedAssemblyKeyFile(SnapshotComponent snapshotComponentToBuild, Workspace workspace)
		{
			if (snapshotComponentToBuild.Settings.Get(ServiceLocator.Get<CoreSettings>().PreventSigningOfAssembly) || snapshotComponentToBuild.LoadOutput.AssemblyKeyFileInBuildXml == null)
				return null;
			if (snapshotComponentToBuild.LoadOutput.AssemblyKeyFileInBuildXml.Root != snapshotComponentToBuild.ProjFilePath.Root)
				return snapshotComponentToBuild.LoadOutput.AssemblyKeyFileInBuildXml;

			return alignFilePathToWorkspace(snapshotComponentToBuild.LoadOutput.AssemblyKeyFileInBuildXml, workspace);
		}

		/// <summary>
		/// Client paths are looked up by copy source; files with no workspace match get whatever
		/// TryGet returns.
		/// </summary>
		private void setCopiedFileOriginalFilePaths(BuildOutput output, Workspace workspace)
		{
			foreach (CopiedContentFile file in output.CopiedContentFilesByTargetFilePath.Values)
				file.OriginalFilePathOnClient = workspace.OriginalClientMemberFilePathsByWorkspaceFilePath.TryGet(file.CopySourceLocation);
		}

		/// <summary>
		/// Reproduces each referenced component's copied content files at the same relative
		/// location under this output directory. Each copy is recorded so later steps know its
		/// client origin.
		/// </summary>
		private void copyResourceFilesFromReferencedComponents(BuildOutput output, IList<ComponentReference> referencedComponents, HashSet<FilePath> filesCopiedForThisComponent)
		{
			foreach (ComponentReference referenceComponent in referencedComponents)
			{
				foreach (CopiedContentFile copiedFile in referenceComponent.Component.LocalBuildOutput.CopiedContentFilesByTargetFilePath.Values)
				{
					// For example, Ref\bin\Data\x.txt becomes Out\bin\Data\x.txt when the output
					// directories are Ref\bin and Out\bin.
					FilePath destinationPath = copiedFile.CopyTargetLocation.Rebase(referenceComponent.Component.LocalBuildOutput.BuildOutputDirectory, output.BuildOutputDirectory);
					FilePath sourcePath = copiedFile.CopySourceLocation;
					// Skips targets this component already produced and sources that no longer
					// exist.
					if (!filesCopiedForThisComponent.Contains(destinationPath) && sourcePath.Exists())
					{
						destinationPath.Directory.EnsureExists();

						Logger.LogLine("Copying project {0} resource {1} to {2}", referenceComponent.Component.DteName, sourcePath, destinationPath);
						sourcePath.CopyTo(destinationPath);

						// The copy becomes both source and target of the new entry, while the
						// client origin is carried over from the referenced component's entry.
						output.CopiedContentFilesByTargetFilePath[destinationPath] = new CopiedContentFile(destinationPath, destinationPath)
						{
							OriginalFilePathOnClient = copiedFile.OriginalFilePathOnClient
						};
					}
				}
			}
		}

		/// <summary>
		/// For copied references, every file in the referenced output directory is mirrored here,
		/// except targets this component already produced.
		/// </summary>
		private void copyAllOutputFilesFromCopiedReferencedComponents(BuildOutput output, IList<ComponentReference> referencedComponents, HashSet<FilePath> filesCopiedForThisComponent)
		{
			foreach (ComponentReference referenceComponent in referencedComponents.Where(r => r.IsCopiedReference))
			{
				foreach (FilePath outputFile in referenceComponent.Component.LocalBuildOutput.BuildOutputDirectory.GetFiles())
				{
					FilePath destinationPath = outputFile.Rebase(referenceComponent.Component.LocalBuildOutput.BuildOutputDirectory, output.BuildOutputDirectory);
					if (!filesCopiedForThisComponent.Contains(destinationPath))
					{
						destinationPath.Directory.EnsureExists();
						Logger.LogLine("Copying copy-project {0} output file {1} to {2}", referenceComponent.Component.DteName, outputFile, destinationPath);
						outputFile.CopyTo(destinationPath);
					}
				}
			}
		}

		/// <summary>
		/// Reverses the workspace alignment for error locations. A path that cannot be rebased is
		/// left as it was.
		/// </summary>
		private void ensureCompileErrorsAreUsingRelativePaths(BuildOutput output)
		{
			foreach (ProjectBuildMessage error in output.BuildErrors)
			{
				try
				{
					if (error.FilePath != null)
						error.FilePath = error.FilePath.Rebase(output.Workspace.ProjectBaseDirectory, _snapshotComponentToBuild.ProjFilePath.Directory);
				}
				catch
				{
					// Just to be careful
				}
			}
		}

		/// <summary>
		/// Uses the compiled assembly's config, e.g. bin\Tests.dll.config, and writes
		/// bin\Tests.dll.config.ncrunchconfig. If merging fails, the source config is copied
		/// unchanged instead.
		/// </summary>
		private FilePath prepareConfigFile(TestFrameworkDescription[] frameworkDescriptions)
		{
			FilePath sourceFilePath = findConfigFile(FilePath.FromAbsolutePath(_snapshotComponentToBuild.LocalBuildOutput.CompiledAssemblyFilePath + ".config"));
			FilePath destinationFilePath = FilePath.FromAbsolutePath(sourceFilePath + ".ncrunchconfig");

			// Only frameworks that carry a custom config contribute XML to the merge.
			string[] configs = frameworkDescriptions.Select(d => d.CustomConfig).Where(c => c != null).Select(c => c.ConfigXml).ToArray();
			ConfigMerger binConfigGeneratorBindings = new ConfigMerger();

			try
			{
				binConfigGeneratorBindings.CreateMergedConfigFile(sourceFilePath, configs, destinationFilePath);
			}
			catch (Exception ex)
			{
				Logger.LogLine(LogVerbosity.Error, "Unable to generate config file for test run: " + ex);
				sourceFilePath.CopyTo(destinationFilePath);
			}

			return destinationFilePath;
		}

		/// <summary>
		/// Returns null when no linked server project is declared. Otherwise matches by file name
		/// without extension among the implicitly referenced projects, and First throws if none
		/// matches.
		/// </summary>
		private FilePath findLinkedServerProject(SnapshotComponent component, ReferencedAssemblySet referenceSet)
		{
			if (component.LoadOutput.LinkedServerProject == null)
				return null;

			FileNameWithoutExtensionComparer comparer = new FileNameWithoutExtensionComparer();

			return referenceSet.ImplicitlyReferencedProjectFilePaths.First(a => comparer.Equals(a, component.LoadOutput.LinkedServerProject));
		}

		/// <summary>
		/// Falls back to app.config in the same directory. If neither file exists, the original
		/// candidate path is still returned, with only a log line.
		/// </summary>
		private FilePath findConfigFile(FilePath likelyConfigFileName)
		{
			bool fileExists = true;

			if (!likelyConfigFileName.Exists())
			{
				FilePath inferredFileName = FilePath.FromDirectory(likelyConfigFileName.Directory, "app.config");
				if (inferredFileName.Exists())
					likelyConfigFileName = inferredFileName;
				else
				{
					Logger.LogLine("Unable to find config file.");
					fileExists = false;
				}
			}

			if (fileExists)
				Logger.LogLine("Using config file: " + likelyConfigFileName);

			return likelyConfigFileName;
		}

		/// <summary>
		/// Records a CompiledFile for each code member that has a workspace copy. Members absent
		/// from the workspace are skipped.
		/// </summary>
		private void addCompiledFilesToOutput(BuildOutput output, Workspace workspace)
		{
			foreach (CodeMember member in _snapshotComponentToBuild.Members.Where(x => x is CodeMember))
			{
				WorkspaceMember workspaceMember = workspace.MembersBySnapshotComponentMemberId.TryGet(member.Id);
				if (workspaceMember != null)
				{
					CompiledFile compiledFile = new CompiledFile
					{
						SnapshotComponentMemberId = member.Id,
						SnapshotComponentMemberVersion = member.Version,
						OriginalFilePath = member.FilePath,
						FilePathOnClient = member.FilePathOnClient,
						WorkspaceFilePath = workspaceMember.PhysicalFilePath
					};
					output.CompiledFiles.Add(compiledFile);
				}
			}
		}

		/// <summary>
		/// Files are added in Id order, so the line map layout is the same for the same set of
		/// members whatever order the members are stored in.
		/// </summary>
		private void addCodeFilesToCoverageMap()
		{
			foreach (CodeMember codeFile in _snapshotComponentToBuild.Members.OfType<CodeMember>().OrderBy(c => c.Id))
			{
				if (codeFile.Content == null)
					throw new Exception($"Code file {codeFile.FilePath} has no content to compile");
				_sourceLineMap.AddCodeFileToMap(codeFile.Id, codeFile.NumberOfLinesInContent);
			}
		}

		/// <summary>
		/// Later loops overwrite earlier ones, so for a shared path the current component's entries
		/// win over those of referenced components.
		/// </summary>
		private Dictionary<FilePath, MemberId> createMemberFilePathMap(Workspace workspace)
		{
			// Capacity estimate; e.g. 50 members and 3 references give 50 × 5 × 2 = 500 entries.
			Dictionary<FilePath, MemberId> locationsToSnapshotFileIdMap = new Dictionary<FilePath, MemberId>(_snapshotComponentToBuild.Members.Count * (_referencedComponents.Count + 2) * 2);

			// The chained assignment maps both the client path and the workspace path of each
			// referenced file to the same member id.
			foreach (CompiledFile compiledFile in _referencedComponents.SelectMany(c => c.Component.LocalBuildOutput.CompiledFiles))
				locationsToSnapshotFileIdMap[compiledFile.FilePathOnClient] = locationsToSnapshotFileIdMap[compiledFile.WorkspaceFilePath] = compiledFile.SnapshotComponentMemberId;

			// Adds the physical workspace path of each member of this component.
			foreach (WorkspaceMember workspaceMember in workspace.MembersBySnapshotComponentMemberId.Values)
				locationsToSnapshotFileIdMap[workspaceMember.PhysicalFilePath] = workspaceMember.SnapshotComponentMemberId;

			// Adds the client path of each code file, so compiler output naming either location
			// resolves to the member.
			foreach (CodeMember codeFile in _snapshotComponentToBuild.Members.OfType<CodeMember>())
				locationsToSnapshotFileIdMap[codeFile.FilePathOnClient] = codeFile.Id;

			return locationsToSnapshotFileIdMap;
		}
	}
}
