/*
 * Holds the loaded state of one project inside a snapshot: its identity, file paths, platform,
 * settings, references, member files, warnings, build and analysis outputs, and links to the
 * components it depends on. Serialize and Deserialize write and read a fixed sequence of fields,
 * so the two methods must change together. Dependency queries walk the graph of other
 * SnapshotComponent instances and cache their results per instance; the caches persist until
 * ClearDependencyCache runs. Clone makes a property-level copy, then gives the copy its own member
 * objects and repopulates its lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Common.Settings;
using nCrunch.Compiler;
using nCrunch.Core.BuildManagement;
using nCrunch.Core.Configuration;
using nCrunch.Core.ModuleManagement;
using nCrunch.Core.PlatformTypes;
using nCrunch.Core.PlatformTypes.DotNetClassic;
using nCrunch.Core.PlatformTypes.DotNetCore;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using ProjectAssetsJson = nCrunch.Core.BuildManagement.ProjectAssetsJson;

namespace nCrunch.Core;

[RequiresTypeForSerialization(typeof(SnapshotComponentEventHandler))]
[RequiresTypeForSerialization(typeof(IDEDescriptor))]
[RequiresTypeForSerialization(typeof(BuildEngineId))]
[RequiresTypeForSerialization(typeof(NugetPropsFile))]
[RequiresTypeForSerialization(typeof(NugetTargetsFile))]
[RequiresTypeForSerialization(typeof(UserNugetPackageDependency))]
[RequiresTypeForSerialization(typeof(DotNetClassicPlatformType))]
[RequiresTypeForSerialization(typeof(DotNetCorePlatformType))]
[RequiresTypeForSerialization(typeof(ComponentUniqueName))]
[RequiresTypeForSerialization(typeof(FilePath))]
[RequiresTypeForSerialization(typeof(nCrunch.Core.ProjectItems.AssemblyReference))]
[RequiresTypeForSerialization(typeof(LoadOutput))]
[RequiresTypeForSerialization(typeof(nCrunch.Core.ProjectItems.AssemblyReference))]
[RequiresTypeForSerialization(typeof(MemberId))]
[RequiresTypeForSerialization(typeof(Hash))]
[RequiresTypeForSerialization(typeof(TextEncoding))]
[RequiresTypeForSerialization(typeof(TaskSettings))]
[RequiresTypeForSerialization(typeof(GridTransferrableTestFrameworkSelection))]
[RequiresTypeForSerialization(typeof(ProjectAssetsJson))]
[RequiresTypeForSerialization(typeof(BuildXml))]
[RequiresTypeForSerialization(typeof(CoreSnapshotComponentEventSet))]
[RequiresTypeForSerialization(typeof(BuildTimeSnapshotComponentEventSet))]
public class SnapshotComponent : ICloneable, ISelfSerializable
{
	/// <summary>
	/// Starts with an empty dependency array, which Deserialize never touches, so a deserialized
	/// instance keeps whatever dependencies it had before.
	/// </summary>
	public SnapshotComponent()
	{
		SnapshotComponentDependencies = new ComponentReference[0];
		initialise();
	}

	/// <summary>
	/// Builds fresh, empty collections and resets the mapping id to -1. Deserialize calls this
	/// first because it fills several lists with AddRange, which would otherwise append to stale
	/// contents. It does not reset the dependency array or the flattened-dependency caches.
	/// </summary>
	void initialise()
	{
		_loadErrors = new List<ComponentLoadError>();
		_sdkReferenceFiles = new List<FilePath>();
		_importDependencies = new HashSet<FilePath>();
		_members = new List<SnapshotComponentMember>();
		_membersByFilePath = new Dictionary<FilePath, SnapshotComponentMember>();
		_projectReferences = new List<nCrunch.Core.ProjectItems.AssemblyReference>();
		_assemblyReferences = new List<nCrunch.Core.ProjectItems.AssemblyReference>();
		_extenders = new List<ISnapshotComponentExtension>();
		_warnings = new Dictionary<WarningId, string>();
		_cachedReferencedAssemblyVersionsByFilePath = new Dictionary<FilePath, AssemblyReferenceVersion>();
		_mappingId = -1;
		UserNugetPackageDependencies = new List<UserNugetPackageDependency>();
		CoreEvents = new CoreSnapshotComponentEventSet();
		BuildTimeEvents = new BuildTimeSnapshotComponentEventSet();
		PromotedTransitiveFrameworkReferences = new List<string>();
	}

	/// <summary>
	/// Reads fields in exactly the order Serialize writes them, with the same known-type flags;
	/// inserting, removing or reordering a field on one side alone misaligns every later read.
	/// </summary>
	public void Deserialize(DeserializationContext context)
	{
		initialise();
		UniqueName = context.Serializer.DeserializeKnownType<ComponentUniqueName>(context, true, false);
		CodeVersion = context.Reader.ReadInt32();
		IdeDescriptor = context.Serializer.DeserializeKnownType<IDEDescriptor>(context, false, false);
		BuildEngineId = context.Serializer.DeserializeKnownType<BuildEngineId>(context, true, false);
		ReferencedAssembliesMustExistInWorkspace = context.Reader.ReadBoolean();
		AutoDetectedProxyProcessPath = context.Serializer.Deserialize<FilePath>(context);
		BuildXml = context.Serializer.Deserialize<BuildXml>(context);
		IsLoadedFromFile = context.Reader.ReadBoolean();
		DteName = context.Reader.ReadString();
		ProjFilePath = context.Serializer.Deserialize<FilePath>(context);
		OriginalProjFilePathOnClient = context.Serializer.Deserialize<FilePath>(context);
		SolutionFilePath = context.Serializer.Deserialize<FilePath>(context);
		MappingId = context.Reader.ReadInt32();
		ILImpactDetectionEnabled = context.Reader.ReadBoolean();
		PlatformType = context.Serializer.Deserialize<ICorePlatformType>(context);
		ProjectAssetsJson = context.Serializer.DeserializeKnownType<ProjectAssetsJson>(context, false, false);
		NugetPropsFile = context.Serializer.DeserializeKnownType<NugetPropsFile>(context, false, false);
		NugetTargetsFile = context.Serializer.DeserializeKnownType<NugetTargetsFile>(context, false, false);
		UserNugetPackageDependencies = context.Serializer.DeserializeList<UserNugetPackageDependency>(context);
		TargetFramework = context.Reader.ReadNullableString();
		VisibleTargetFramework = context.Reader.ReadNullableString();
		RestrictToString = context.Reader.ReadBoolean();
		Settings = context.Serializer.Deserialize<TaskSettings>(context);
		LoadOutput = context.Serializer.Deserialize<LoadOutput>(context);
		// These getters return the lists initialise has just recreated, so the deserialized
		// entries become their entire contents.
		AssemblyReferences.AddRange(context.Serializer.DeserializeList<nCrunch.Core.ProjectItems.AssemblyReference>(context));
		ProjectReferences.AddRange(context.Serializer.DeserializeList<nCrunch.Core.ProjectItems.AssemblyReference>(context));
		SDKReferenceFiles.AddRange(context.Serializer.DeserializeList<FilePath>(context));
		ImportDependencies.AddRange(context.Serializer.DeserializeList<FilePath>(context));
		// Only the inner Selection is kept; the wrapper exists just for transfer.
		TestFrameworkSelection = context.Serializer.Deserialize<GridTransferrableTestFrameworkSelection>(context).Selection;

		// The member count precedes the members. Each member goes into both the list and the path
		// index, and a repeated FilePath makes Dictionary.Add throw.
		var numMembers = context.Reader.ReadInt32();
		while (numMembers-- > 0)
		{
			var member = SnapshotComponentMember.Deserialize(context);
			Members.Add(member);
			_membersByFilePath.Add(member.FilePath, member);
		}

		// The event sets have two wire formats; the reading and writing serializers must agree on
		// this flag or the remaining bytes are misread.
		if (context.Serializer.IsStrictNetworkSerialization)
		{
			CoreEvents = SnapshotComponentEventSerializer.DeserializeCoreEvents(context);
			BuildTimeEvents = SnapshotComponentEventSerializer.DeserializeBuildTimeEvents(context);
		}
		else
		{
			CoreEvents = context.Serializer.DeserializeKnownType<CoreSnapshotComponentEventSet>(context, false, false);
			BuildTimeEvents = context.Serializer.DeserializeKnownType<BuildTimeSnapshotComponentEventSet>(context, false, false);
		}
	}

	/// <summary>
	/// Dependencies, warnings, extensions, load errors, build and analysis outputs, promoted
	/// framework references, cached assembly versions and the no-longer-in-use flag are not
	/// written, so after a round trip they hold initialise or constructor defaults.
	/// </summary>
	public void Serialize(SerializationContext context)
	{
		context.Serializer.SerializeKnownType<ComponentUniqueName>(context, UniqueName, true, false);
		context.Writer.Write(CodeVersion);
		context.Serializer.SerializeKnownType<IDEDescriptor>(context, IdeDescriptor, false, false);
		context.Serializer.SerializeKnownType<BuildEngineId>(context, BuildEngineId, true, false);
		context.Writer.Write(ReferencedAssembliesMustExistInWorkspace);
		context.Serializer.Serialize(context, AutoDetectedProxyProcessPath);
		context.Serializer.Serialize(context, BuildXml);
		context.Writer.Write(IsLoadedFromFile);
		context.Writer.Write(DteName);
		context.Serializer.Serialize(context, ProjFilePath);
		context.Serializer.Serialize(context, OriginalProjFilePathOnClient);
		context.Serializer.Serialize(context, SolutionFilePath);
		context.Writer.Write(MappingId);
		context.Writer.Write(ILImpactDetectionEnabled);
		context.Serializer.Serialize(context, PlatformType);
		context.Serializer.SerializeKnownType<ProjectAssetsJson>(context, ProjectAssetsJson, false, false);
		context.Serializer.SerializeKnownType<NugetPropsFile>(context, NugetPropsFile, false, false);
		context.Serializer.SerializeKnownType<NugetTargetsFile>(context, NugetTargetsFile, false, false);
		context.Serializer.SerializeList(context, UserNugetPackageDependencies);
		context.Writer.WriteNullableString(TargetFramework);
		context.Writer.WriteNullableString(VisibleTargetFramework);
		context.Writer.Write(RestrictToString);
		context.Serializer.Serialize(context, Settings);
		context.Serializer.Serialize(context, LoadOutput);
		context.Serializer.SerializeList(context, AssemblyReferences);
		context.Serializer.SerializeList(context, ProjectReferences);
		context.Serializer.SerializeList(context, SDKReferenceFiles);
		// The hash set is copied to an array for list serialization; element order follows the
		// set's enumeration.
		context.Serializer.SerializeList(context, ImportDependencies.ToArray());
		context.Serializer.Serialize(context, new GridTransferrableTestFrameworkSelection(TestFrameworkSelection));
		// The count is written first so Deserialize knows how many member records follow.
		context.Writer.Write(Members.Count);

		foreach (var member in Members)
			member.Serialize(context);

		if (context.Serializer.IsStrictNetworkSerialization)
		{
			SnapshotComponentEventSerializer.SerializeCoreEvents(context, CoreEvents);
			SnapshotComponentEventSerializer.SerializeBuildTimeEvents(context, BuildTimeEvents);
		}
		else
		{
			context.Serializer.SerializeKnownType<CoreSnapshotComponentEventSet>(context, CoreEvents, false, false);
			context.Serializer.SerializeKnownType<BuildTimeSnapshotComponentEventSet>(context, BuildTimeEvents, false, false);
		}
	}

	/// <summary>
	/// An explicit x86 or x64 setting wins. Any other value falls back to the platform's default
	/// for the MSBuild architecture recorded in LoadOutput, so that path needs PlatformType and
	/// LoadOutput set.
	/// </summary>
	public EffectiveProcessorArchitecture GetProcessorArchitectureForTestProcess()
	{
		switch (Settings.Get<CustomProcessorArchitecture>(ServiceLocator.Get<CoreSettings>().UseCPUArchitecture))
		{
			case CustomProcessorArchitecture.x86:
				return EffectiveProcessorArchitecture.x86;
			case CustomProcessorArchitecture.x64:
				return EffectiveProcessorArchitecture.x64;
			default:
				return PlatformType.GetDefaultProcessorArchitectureForRuntimeEnvironment(LoadOutput.MSBuildProcessorArchitecture);
		}
	}

	public string TargetFramework { get; set; }
	public string VisibleTargetFramework { get; set; }

	/// <summary>
	/// Keeps one explicit dependency per project file, chosen by ComponentDependencyResolver
	/// against the one already kept. For example, if two components share ProjFilePath X, the first
	/// in UniqueName order is stored, and the second replaces it only when the resolver returns the
	/// second. The direct set is this component plus those picks, drawn from the whole explicit
	/// transitive closure. The transitive set is this component plus every explicit and implicit
	/// dependency, with no filtering. The result is cached until ClearDependencyCache.
	/// </summary>
	public FlattenedComponentDependencies GetFlattenedDependencies()
	{
		if (_flattenedDependencies != null)
			return _flattenedDependencies;

		var allFlattenedDependencies = getExplicitFlattenedDependencies();
		var bestMatches = new Dictionary<FilePath, List<SnapshotComponent>>(allFlattenedDependencies.Count);

		// Sorting by UniqueName fixes the order in which candidates reach the resolver,
		// independent of hash-set enumeration order.
		foreach (var candidateDependency in allFlattenedDependencies.OrderBy(f => f.UniqueName))
		{
			var existingComponents = bestMatches.TryGet(candidateDependency.ProjFilePath);

			if (existingComponents != null)
			{
				var bestMatch = ComponentDependencyResolver.GetBestMatch(this, existingComponents.First(), candidateDependency);

				// When the resolver keeps the existing entry, nothing changes; each list therefore
				// never holds more than one component.
				if (bestMatch == candidateDependency)
					bestMatches[candidateDependency.ProjFilePath] = new List<SnapshotComponent> {candidateDependency};

				continue;
			}

			bestMatches[candidateDependency.ProjFilePath] = new List<SnapshotComponent> { candidateDependency };
		}

		var directDependencies = new HashSet<SnapshotComponent> { this };
		directDependencies.AddRange(bestMatches.Values.SelectMany(x => x));

		var transitiveDependencies = new HashSet<SnapshotComponent> { this };
		// Returns the same cached set used above.
		transitiveDependencies.AddRange(getExplicitFlattenedDependencies());
		transitiveDependencies.AddRange(getImplicitFlattenedDependencies());

		_flattenedDependencies = new FlattenedComponentDependencies(transitiveDependencies, directDependencies);
		return _flattenedDependencies;
	}

	/// <summary>
	/// Walks only explicit references, recursively; an implicit reference is skipped together with
	/// everything beneath it. Each dependency caches its own result on the way, so later calls on
	/// those components are cheap.
	/// </summary>
	HashSet<SnapshotComponent> getExplicitFlattenedDependencies()
	{
		if (_cachedFlattenedExplicitDependencies != null)
			return _cachedFlattenedExplicitDependencies;

		var components = new HashSet<SnapshotComponent>();

		foreach (var reference in SnapshotComponentDependencies)
		{
			if (reference.IsImplicitReference)
				continue;

			components.Add(reference.Component);
			components.AddRange(reference.Component.getExplicitFlattenedDependencies());
		}

		_cachedFlattenedExplicitDependencies = components;

		return _cachedFlattenedExplicitDependencies;
	}
	/// <summary>
	/// At the top level only implicit references are added directly, but the recursion always
	/// passes true, so everything below any reference is included. For example, if A explicitly
	/// references B and B references C, A's set holds C and C's dependencies but not B. The cache
	/// ignores forceImplicit, so a component keeps whichever result its first call produced.
	/// </summary>
	HashSet<SnapshotComponent> getImplicitFlattenedDependencies(bool forceImplicit = false)
	{
		if (_cachedFlattenedImplicitDependencies != null)
			return _cachedFlattenedImplicitDependencies;

		var components = new HashSet<SnapshotComponent>();

		foreach (var reference in SnapshotComponentDependencies)
		{
			if (forceImplicit || reference.IsImplicitReference)
				components.Add(reference.Component);

			components.AddRange(reference.Component.getImplicitFlattenedDependencies(true));
		}

		_cachedFlattenedImplicitDependencies = components;

		return _cachedFlattenedImplicitDependencies;
	}

	/// <summary>
	/// Clears only this instance's caches; other components that cached sets containing this one
	/// keep them.
	/// </summary>
	public void ClearDependencyCache()
	{
		_cachedFlattenedExplicitDependencies = null;
		_cachedFlattenedImplicitDependencies = null;
		_flattenedDependencies = null;
	}

	/// <summary>
	/// Assigning a new array does not clear the cached flattened dependencies.
	/// </summary>
	public ComponentReference[] SnapshotComponentDependencies
	{
		get => _snapshotComponentDependencies;
		set => _snapshotComponentDependencies = value;
	}

	public ProjectAssetsJson ProjectAssetsJson { get; set; }
	public NugetPropsFile NugetPropsFile { get; set; }
	public NugetTargetsFile NugetTargetsFile { get; set; }

	public ComponentUniqueName UniqueName { get; set; }
	public TaskSettings Settings { get; set; }
	public bool RestrictToString { get; set; }

	/// <summary>
	/// Maps each warning to optional hint text, which may be null.
	/// </summary>
	public Dictionary<WarningId, string> Warnings => _warnings;
	public bool ILImpactDetectionEnabled { get; set; }
	public IList<ISnapshotComponentExtension> Extensions => _extenders;

	public CoreSnapshotComponentEventSet CoreEvents { get; set; }
	public BuildTimeSnapshotComponentEventSet BuildTimeEvents { get; set; }

	public IDictionary<FilePath, AssemblyReferenceVersion> CachedReferencedAssemblyVersionsByFilePath => _cachedReferencedAssemblyVersionsByFilePath;

	/// <summary>
	/// A null output changes nothing. Additions run before removals, so a warning present in both
	/// lists ends up removed.
	/// </summary>
	public void ApplyTaskOutput(TaskOutput output)
	{
		if (output == null)
			return;

		output.Warnings.Do(w => _warnings[w.Warning] = w.Text);
		output.RemovedWarnings.Do(w => _warnings.Remove(w));
	}

	/// <summary>
	/// A warning that is already present has its hint text replaced, not duplicated.
	/// </summary>
	public void AddWarning(WarningId warning, string hintText = null)
	{
		_warnings[warning] = hintText;
	}

	public void RemoveWarning(WarningId warning)
	{
		_warnings.Remove(warning);
	}

	public int CodeVersion { get; set; }
	public ICorePlatformType PlatformType { get; set; }
	public IDEDescriptor IdeDescriptor { get; set; }
	public BuildEngineId BuildEngineId { get; set; }

	/// <summary>
	/// A non-null custom path from the task settings overrides the auto-detected one and is treated
	/// as absolute.
	/// </summary>
	public FilePath ProxyProcessPath
	{
		get
		{
			var customProxyPath = Settings.Get<string>(ServiceLocator.Get<CoreSettings>().ProxyProcessPath);
			return customProxyPath == null ? AutoDetectedProxyProcessPath : FilePath.FromAbsolutePath(customProxyPath);
		}
	}
	/// <summary>
	/// Copying happens if either the setting asks for it or this component requires referenced
	/// assemblies in the workspace.
	/// </summary>
	public bool CopyReferencedAssembliesToWorkspaceDuringBuild => Settings.Get<bool>(ServiceLocator.Get<CoreSettings>().CopyReferencedAssembliesToWorkspace) || ReferencedAssembliesMustExistInWorkspace;
	public bool ReferencedAssembliesMustExistInWorkspace { get; set; }
	public bool InstrumentAssembly => Settings.Get<bool>(ServiceLocator.Get<CoreSettings>().InstrumentOutputAssembly);

	public BuildXml BuildXml { get; set; }
	public List<string> PromotedTransitiveFrameworkReferences { get; set; }

	public FilePath AutoDetectedProxyProcessPath { get; set; }
	public bool IsLoadedFromFile { get; set; }
	public List<UserNugetPackageDependency> UserNugetPackageDependencies { get; set; }
	public List<nCrunch.Core.ProjectItems.AssemblyReference> AssemblyReferences => _assemblyReferences;
	public List<SnapshotComponentMember> Members => _members;
	public Dictionary<FilePath, SnapshotComponentMember> MembersByFilePath => _membersByFilePath;

	/// <summary>
	/// The index is updated first, so a duplicate FilePath throws before Members changes and the
	/// two collections stay in step.
	/// </summary>
	public void AddMember(SnapshotComponentMember member)
	{
		MembersByFilePath.Add(member.FilePath, member);
		Members.Add(member);
	}

	public List<nCrunch.Core.ProjectItems.AssemblyReference> ProjectReferences => _projectReferences;
	public List<FilePath> SDKReferenceFiles => _sdkReferenceFiles;
	public HashSet<FilePath> ImportDependencies => _importDependencies;
	public string DteName { get; set; }
	public FilePath ProjFilePath { get; set; }
	public FilePath OriginalProjFilePathOnClient { get; set; }
	public FilePath SolutionFilePath { get; set; }
	public BuildOutput LocalBuildOutput { get; set; }
	public BuildOutput PrimaryBuildOutput { get; set; }
	public LoadOutput LoadOutput { get; set; }
	public AnalysisOutput LocalAnalysisOutput { get; set; }
	public AnalysisOutput PrimaryAnalysisOutput { get; set; }
	/// <summary>
	/// Holds -1 after initialise until a value is assigned or deserialized.
	/// </summary>
	public int MappingId
	{
		get => _mappingId;
		set => _mappingId = value;
	}

	/// <summary>
	/// Backed by a volatile field so that writes from one thread are seen by readers on others
	/// without locking.
	/// </summary>
	public bool IsNoLongerInUse
	{
		get => _isNoLongerInUse;
		set => _isNoLongerInUse = value;
	}

	public TestFrameworkSelection TestFrameworkSelection { get; set; }

	public List<ComponentLoadError> LoadErrors => _loadErrors;

	/// <summary>
	/// Requires a selection with at least one applicable framework; a selection with none counts as
	/// not a test project.
	/// </summary>
	public bool IsTestProject => TestFrameworkSelection != null && TestFrameworkSelection.AllApplicableFrameworks.Any();

	/// <summary>
	/// Build-output tests are added before analysis-output tests, and Distinct keeps the first
	/// occurrence of each TestName, so a build entry wins over an analysis entry with the same
	/// name.
	/// </summary>
	public DiscoveredTest[] GetAllKnownTests()
	{
		var tests = new List<DiscoveredTest>();

		if (PrimaryBuildOutput != null && PrimaryBuildOutput.DiscoveredTests != null)
			tests.AddRange(PrimaryBuildOutput.DiscoveredTests);

		if (PrimaryAnalysisOutput != null)
			tests.AddRange(PrimaryAnalysisOutput.DiscoveredTests);

		return tests.Distinct(new LambdaEqualityComparer<DiscoveredTest>(t => t.TestName)).ToArray();
	}

	public TestName[] GetAllKnownTestIds()
	{
		return GetAllKnownTests().Select(t => t.TestName).ToArray();
	}

	public override string ToString()
	{
		// The hash code distinguishes instances that share a DteName and mapping id.
		return string.Format("[SnapshotComponent: {0}, {1}, {2}]", DteName, _mappingId, GetHashCode());
	}

	/// <summary>
	/// Members are cloned one by one and re-indexed by path in the clone. References, load errors,
	/// SDK files and extensions are added as the same element objects. The dependency array is
	/// copied, but the ComponentReference objects in it are shared.
	/// </summary>
	public object Clone()
	{
		var clone = this.CreateShallowCloneUsingProperties();

		foreach (var member in Members)
		{
			var memberClone = member.Clone();
			clone.Members.Add(memberClone);
			clone.MembersByFilePath.Add(memberClone.FilePath, memberClone);
		}

		clone.AssemblyReferences.AddRange(AssemblyReferences);
		clone.ProjectReferences.AddRange(ProjectReferences);
		clone.SnapshotComponentDependencies = SnapshotComponentDependencies.ToArray();
		clone.LoadErrors.AddRange(LoadErrors);
		clone.SDKReferenceFiles.AddRange(SDKReferenceFiles);
		clone.Extensions.AddRange(Extensions);

		return clone;
	}

	/// <summary>
	/// Identity is by UniqueName, not by reference, so a clone or a deserialized copy counts as the
	/// same component.
	/// </summary>
	public bool IsSameComponentAs(SnapshotComponent component)
	{
		return UniqueName == component.UniqueName;
	}

	List<ComponentLoadError> _loadErrors;
	List<FilePath> _sdkReferenceFiles;
	HashSet<FilePath> _importDependencies;
	List<SnapshotComponentMember> _members;
	List<nCrunch.Core.ProjectItems.AssemblyReference> _projectReferences;
	List<nCrunch.Core.ProjectItems.AssemblyReference> _assemblyReferences;
	Dictionary<WarningId, string> _warnings;
	IDictionary<FilePath, AssemblyReferenceVersion> _cachedReferencedAssemblyVersionsByFilePath;
	Dictionary<FilePath, SnapshotComponentMember> _membersByFilePath;
	int _mappingId;
	ComponentReference[] _snapshotComponentDependencies;
	/// <summary>
	/// These three caches are null until first computed and are nulled again by
	/// ClearDependencyCache.
	/// </summary>
	HashSet<SnapshotComponent> _cachedFlattenedExplicitDependencies;
	HashSet<SnapshotComponent> _cachedFlattenedImplicitDependencies;
	FlattenedComponentDependencies _flattenedDependencies;
	IList<ISnapshotComponentExtension> _extenders;
	volatile bool _isNoLongerInUse;
}
