/*
 * Keeps a shared in-memory snapshot of the open solution's projects and files in step with IDE
 * events, and mirrors each change to a grid client. The handlers subscribed in the constructor
 * drive all of it. Solution-open sets up config. Project-added events build components and pull in
 * referenced project files found on disk. Item update and invalidate events refresh member
 * content, and project change or removal replaces or drops components. Each grid-visible change
 * first bumps snapshot.Version, passes the new number to the grid client, then publishes a
 * matching event. Initialisation completes when remainingProjectFilesToLoad empties or when the
 * scheduled check fires, and a lock keeps AllProjectsAddedEvent to one publication.
 */
using nCrunch.Client;
using nCrunch.Client.ComponentLoader;
using nCrunch.Client.Grid;
using nCrunch.Client.Model;
using nCrunch.Client.Model.DelayedBuild;
using nCrunch.Client.Model.InitialisationEvents;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.UserSettings;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.Hashing;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Warnings;
using nCrunch.VSAddIn.Synchronisation.SynchronisationEvents;
using nCrunch.VSAddIn.TestHarness;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace nCrunch.VSAddIn.Synchronisation
{
	public partial class SnapshotSynchroniser : IUserSettingsProvider
	{
		/// <summary>
		/// Shared snapshot taken from the service locator; the static ProcessComponentMemberUpdated
		/// fetches it again rather than using this field.
		/// </summary>
		private readonly ISnapshot snapshot;

		/// <summary>
		/// Runtime gate for the project and item handlers, which return early while it is false;
		/// only OnSystemEnabled sets it and OnSystemDisabled clears it.
		/// </summary>
		private bool isCurrentlyEnabled;
		/// <summary>
		/// Makes LoadAdditionalFiles run once per solution open or enable cycle; it is reset by
		/// OnDteSolutionOpened and OnSystemDisabled.
		/// </summary>
		private bool snapshotHasBeenPopulated;
		/// <summary>
		/// Ensures AllProjectsAddedEvent goes out once; once set, it also stops the per-project
		/// InitialisationLoadingProjectsEvent progress messages.
		/// </summary>
		private bool allProjectsAddedEventHasBeenPublished;
		/// <summary>
		/// Parallel to the snapshot's component list, wrapped for member lookup by file path;
		/// OnDteProjectChanged adds entries and OnDteProjectRemoved removes them.
		/// </summary>
		private readonly List<SnapshotComponentWrapper> snapshotComponents = new List<SnapshotComponentWrapper>();
		private ISnapshotComponentFactory snapshotComponentFactory;
		/// <summary>
		/// Persisted auto-enable preference, distinct from isCurrentlyEnabled: it is saved through
		/// GetUserSettings and makes OnDteSolutionOpened request enabling; it starts true in test
		/// mode.
		/// </summary>
		private bool currentlyEnabled = TestModeDetector.IsInTestMode;
		private IComponentMemberFileLoader componentMemberFileLoader;
		private IFileEncodingIdentifier fileEncodingIdentifier;
		/// <summary>
		/// Runs OnCheckInitialisationComplete after a delay when a project-added batch leaves
		/// projects still unloaded.
		/// </summary>
		private TimeDelayedSlidingAction<object> timeDelayedSlidingAction = new TimeDelayedSlidingAction<object>(true);
		/// <summary>
		/// Both the event path and the scheduled callback reach AllProjectsAdded, so the
		/// check-and-set of the published flag happens under this lock.
		/// </summary>
		private readonly object initialisationLockObject = new object();
		/// <summary>
		/// Null until the first project-added event after enabling; afterwards holds project file
		/// paths expected but not yet loaded. Loading a component removes its path,
		/// UnloadOutdatedProjects re-adds paths being reloaded, and disabling resets it to null.
		/// </summary>
		private HashSet<FilePath> remainingProjectFilesToLoad;
		/// <summary>
		/// Key under which currentlyEnabled is stored in the user settings dictionary.
		/// </summary>
		public const string AutoEnableSystemSettingKey = "AutoEnableSystem";

		public SnapshotSynchroniser()
		{
			// The snapshot and encoding identifier are resolved eagerly here; the file loader and
			// component factory are resolved lazily through the properties below.
			snapshot = ServiceLocator.Get<ISnapshot>();

			fileEncodingIdentifier = ServiceLocator.Get<IFileEncodingIdentifier>();

			// These subscriptions are the only entry points into the class's behaviour; every
			// handler is private.
			EventRouter.SubscribeTo<SystemEnabledEvent>(OnSystemEnabled);
			EventRouter.SubscribeTo<SystemDisabledEvent>(OnSystemDisabled);
			EventRouter.SubscribeTo<DteSolutionOpenedEvent>(OnDteSolutionOpened);
			EventRouter.SubscribeTo<DteProjectsAddedWithBuildXmlEvent>(OnDteProjectsAdded);
			EventRouter.SubscribeTo<DteProjectChangedEvent>(OnDteProjectChanged);
			EventRouter.SubscribeTo<DteProjectRemovedEvent>(OnDteProjectRemoved);
			EventRouter.SubscribeTo<DteProjectItemUpdatedEvent>(OnDteProjectItemUpdated);
			EventRouter.SubscribeTo<DteProjectItemInvalidatedEvent>(OnDteProjectItemInvalidated);
			EventRouter.SubscribeTo<ComponentProjectFileUpdatedEvent>(OnComponentProjectFileUpdated);
		}

		/// <summary>
		/// Resolved from the service locator on first use and cached in the backing field.
		/// </summary>
		private IComponentMemberFileLoader SnapshotComponentFileLoader
		{
			get
			{
				if (componentMemberFileLoader == null)
					componentMemberFileLoader = ServiceLocator.Get<IComponentMemberFileLoader>();
				return componentMemberFileLoader;
			}
		}

		/// <summary>
		/// Same lazy resolve-and-cache pattern as SnapshotComponentFileLoader.
		/// </summary>
		private ISnapshotComponentFactory SnapshotComponentFactory
		{
			get
			{
				if (snapshotComponentFactory == null)
					snapshotComponentFactory = ServiceLocator.Get<ISnapshotComponentFactory>();
				return snapshotComponentFactory;
			}
		}

		/// <summary>
		/// Tears down every component: each one is dropped from the snapshot, the grid is told with
		/// a fresh version, and a removal event is published. Flags and the pending set are reset
		/// so the next enable starts from scratch. The auto-enable preference is cleared only when
		/// the user forced the disable, so other disables leave auto-enable on for the next
		/// solution open.
		/// </summary>
		private void OnSystemDisabled(SystemDisabledEvent disabledEvent)
		{
			isCurrentlyEnabled = false;
			snapshotHasBeenPopulated = false;
			allProjectsAddedEventHasBeenPublished = false;
			// The list is copied because OnDteProjectRemoved calls RemoveAll on
			// snapshotComponents, and modifying a List while enumerating it throws
			// InvalidOperationException.
			foreach (var snapshotComponentPath in snapshotComponents.ToList().Select(n => n.Component).ToList())
			{
				OnDteProjectRemoved(snapshotComponentPath.ProjFilePath);
				OnSnapshotComponentRemoved(snapshotComponentPath);
			}
			remainingProjectFilesToLoad = null;
			snapshot.Members.Clear();

			if (disabledEvent.ForcedByUser)
				currentlyEnabled = false;
		}

		/// <summary>
		/// A component's project file changed on disk: the component is dropped and the grid is
		/// notified, then referenced project files are rescanned using the dropped component's
		/// VisualStudioVersion.
		/// </summary>
		private void OnComponentProjectFileUpdated(ComponentProjectFileUpdatedEvent updatedEvent)
		{
			var snapshotComponent = OnDteProjectRemoved(updatedEvent.ProjectFilePath);
			OnSnapshotComponentRemoved(snapshotComponent);

			LoadAllProjectsInPhases(snapshotComponent.VisualStudioVersion);
		}

		/// <summary>
		/// Derives the snapshot name from the solution file name without extension, so a solution
		/// file App.sln yields App. It then loads the config file located from the solution path.
		/// Actual enabling arrives later as SystemEnabledEvent; this only publishes an attempt when
		/// the preference is on.
		/// </summary>
		private void OnDteSolutionOpened(DteSolutionOpenedEvent openedEvent)
		{
			snapshot.Name = openedEvent.SolutionFilePath.GetExtensionlessFileName();
			snapshot.SolutionFilePath = openedEvent.SolutionFilePath;
			snapshot.Config = new SnapshotConfig();
			snapshot.Config.SetConfigFilePathUsingSolutionFilePath(snapshot.SolutionFilePath);

			snapshot.Config.LoadFromFile();

			snapshotHasBeenPopulated = false;
			allProjectsAddedEventHasBeenPublished = false;

			EventRouter.Publish(new SnapshotAddedEvent(snapshot));

			if (currentlyEnabled)
				EventRouter.Publish(new SystemEnableAttemptedEvent());
		}

		/// <summary>
		/// Returns its input unchanged, so OnDteProjectItemUpdated compares and stores the raw new
		/// content.
		/// </summary>
		private static string AdjustContentToIdentifyLineEndingMismatches(string content)
		{
			return content;
		}

		/// <summary>
		/// Pushes edited content into every component that contains the file, since one file can
		/// belong to several projects.
		/// </summary>
		private void OnDteProjectItemUpdated(DteProjectItemUpdatedEvent updatedEvent)
		{
			if (!isCurrentlyEnabled)
				return;

			string fixedNewContent = AdjustContentToIdentifyLineEndingMismatches(updatedEvent.NewContent);

			// The line map is registered even when no member's content ends up changing.
			if (updatedEvent.LineMapFromPreviousContent != null)
				EventRouter.Publish(new LineMapRegisteredEvent(updatedEvent.ProjectItemFilePath, updatedEvent.LineMapFromPreviousContent.Id));

			foreach (var componentContent in snapshotComponents)
			{
				var projectItem = componentContent.GetMemberByFilePath(updatedEvent.ProjectItemFilePath);
				if (projectItem == null)
					continue;

				// Identical content is skipped so an unchanged save does not bump the snapshot
				// version or re-sync the grid.
				if (projectItem.Content != fixedNewContent)
				{
					PopulateMemberWithContentAndVersion(componentContent.Component, projectItem, fixedNewContent, updatedEvent.LineMapFromPreviousContent);
					ProcessComponentMemberUpdated(projectItem, componentContent);
				}
			}
		}

		/// <summary>
		/// Bumps the snapshot version before syncing, so the grid receives a new number with each
		/// member change; for example, version 7 becomes 8, and 8 is passed to
		/// SynchroniseComponentMemberUpdate. Null content is only logged differently and is still
		/// synchronised and announced.
		/// </summary>
		private static void ProcessComponentMemberUpdated(SnapshotComponentMember member, SnapshotComponentWrapper componentContent)
		{
			var snapshot = ServiceLocator.Get<ISnapshot>();

			snapshot.Version++;
			if (member.Content == null)
				ServiceLocator.Get<ILogger>().LogLine(LogVerbosity.Debug, "Changed file was loaded, but content not found, so it wasn't added to the snapshot");
			else
				ServiceLocator.Get<ILogger>().LogLine(LogVerbosity.Debug, "Changed file added to snapshot, " + member.Content.Length);

			ServiceLocator.Get<IGridClient>().SynchroniseComponentMemberUpdate(member, snapshot.Version);

			EventRouter.Publish(new ComponentMemberUpdatedEvent(componentContent.Component, member));
		}

		/// <summary>
		/// Reloads an invalidated file from disk for each component holding it; the grid is updated
		/// only when the loader reports that the content changed.
		/// </summary>
		private void OnDteProjectItemInvalidated(DteProjectItemInvalidatedEvent invalidatedEvent)
		{
			if (!isCurrentlyEnabled)
				return;

			foreach (var componentContent in snapshotComponents)
			{
				var projectItem = componentContent.GetMemberByFilePath(invalidatedEvent.ProjectItemFilePath);

				if (projectItem == null)
					continue;

				if (SnapshotComponentFileLoader.LoadMemberContentIfChanged(projectItem))
					ProcessComponentMemberUpdated(projectItem, componentContent);
			}
		}

		/// <summary>
		/// The encoding is identified once per member and cached as a code page. Code members bump
		/// the component's CodeVersion and keep the line map for position tracking. Every other
		/// member is cast to ContentMember and stored with a hash computed in the member's own
		/// encoding.
		/// </summary>
		private void PopulateMemberWithContentAndVersion(SnapshotComponent snapshotComponent, SnapshotComponentMember member, string content, IdentifiableLineMap lineMap)
		{
			if (!member.EncodingCodePage.HasValue)
			{
				Encoding fileEncoding = fileEncodingIdentifier.IdentifyFileEncoding(member.FilePath);
				ServiceLocator.Get<ILogger>().LogLine("Determined encoding {0} for {1}", fileEncoding, member.FilePath);
				member.EncodingCodePage = fileEncoding.CodePage;
			}

			if (member is CodeMember)
			{
				CodeMember codeMember = (CodeMember)member;

				snapshotComponent.CodeVersion++;
				codeMember.IntroduceVersionedContent(content, lineMap == null ? null : lineMap.LineMap);
			}
			else
				((ContentMember)member).IntroduceVersionedContent(content, new Hash(content, member.GetContentEncoding()));
		}

		/// <summary>
		/// Builds a component from build XML, registers it locally and in the snapshot, then loads
		/// every member's content. If the factory throws, a placeholder with only paths, name and a
		/// load error is used instead, so the project still appears carrying the error. A
		/// per-member IOException becomes a load error and the loop continues. An added event is
		/// published for every member, including those that failed to load.
		/// </summary>
		private SnapshotComponent OnDteProjectChanged(FilePath projFilePath, BuildXml buildXml, bool isLoadedFromFile, VisualStudioVersion visualStudioVersion)
		{
			SnapshotComponent snapshotComponent;

			try
			{
				snapshotComponent = SnapshotComponentFactory.CreateSnapshotComponentFromXml(projFilePath, buildXml, snapshot.SolutionFilePath, snapshot.Config.AdditionalFilesToInclude, isLoadedFromFile, snapshot.Config, visualStudioVersion);
			}
			catch (Exception exception)
			{
				snapshotComponent = new SnapshotComponent
				{
					ProjFilePath = projFilePath,
					OriginalProjFilePathOnClient = projFilePath,
					DteName = projFilePath.GetExtensionlessFileName(),
				};

				snapshotComponent.LoadErrors.Add(new ComponentLoadError { ErrorMessage = "Failed to create component  " + exception.ToString() });
				ServiceLocator.Get<IErrorHandler>().LogException(exception);
			}
			// The path is removed before the null check, so a project for which the factory
			// returned null still counts as handled.
			remainingProjectFilesToLoad.Remove(projFilePath);
			if (snapshotComponent == null)
				return null;

			snapshotComponent.VisualStudioVersion = visualStudioVersion;

			snapshotComponents.Add(new SnapshotComponentWrapper(snapshotComponent));
			snapshot.AddSnapshotComponent(snapshotComponent);

			ServiceLocator.Get<ILogger>().LogLine("nCrunch added snapshot component " + projFilePath);

			ServiceLocator.Get<ILogger>().LogLine("Loading members for " + projFilePath);

			foreach (var member in snapshotComponent.Members)
			{
				try
				{
					SnapshotComponentFileLoader.LoadMemberContentIfChanged(member);

					if (member.Content == null)
						ServiceLocator.Get<ILogger>().LogLine(LogVerbosity.Debug, "Loading file {0} was unsuccessful, so it wasn't added to the snapshot", member.FilePath);
					else
						ServiceLocator.Get<ILogger>().LogLine(LogVerbosity.Debug, "Loading file {0} was successful, added {1} characters to snapshot", member.FilePath, member.Content.Length);
				}
				catch (IOException)
				{
					snapshotComponent.LoadErrors.Add(new ComponentMemberLoadError { Member = member, ErrorMessage = string.Format("The member {0} could not be added to the snapshot because the file cannot be accessed", member.FilePath) });
				}

				EventRouter.Publish(new ComponentMemberAddedEvent(snapshotComponent, member));
			}

			return snapshotComponent;
		}

		/// <summary>
		/// Removes a component by project path from the local list, then from the snapshot, and
		/// returns it, or null if the snapshot had no such component. It does not notify the grid;
		/// callers pair it with OnSnapshotComponentRemoved.
		/// </summary>
		private SnapshotComponent OnDteProjectRemoved(FilePath projectFilePath)
		{
			snapshotComponents.RemoveAll(a => a.Component.ProjFilePath == projectFilePath);
			var snapshotComponent = snapshot.GetSnapshotComponentByProjectFilePath(projectFilePath);
			if (snapshotComponent == null)
				return null;

			snapshot.RemoveSnapshotComponent(snapshotComponent);

			ServiceLocator.Get<ILogger>().LogLine("nCrunch removed snapshot component " + projectFilePath);

			return snapshotComponent;
		}

		/// <summary>
		/// Main loading pipeline, in this order: additional files once, unload outdated projects,
		/// load the batch plus referenced project files, infer project references, lost-reference
		/// warnings, resolve references, missing-reference warnings, grid notification, then the
		/// completion check.
		/// </summary>
		private void OnDteProjectsAdded(DteProjectsAddedWithBuildXmlEvent addedEvent)
		{
			if (!isCurrentlyEnabled)
				return;

			// Expected projects come from the solution file, or from this event's projects when
			// the solution lists none; for example, 5 listed projects and 3 arriving leaves 2
			// pending, so the completion check is scheduled instead of completing.
			if (remainingProjectFilesToLoad == null)
			{
				var solutionFile = ServiceLocator.Get<ISolutionFile>();
				solutionFile.LoadFile(snapshot.SolutionFilePath);
				if (solutionFile.ProjectFiles.Length == 0)
				{
					remainingProjectFilesToLoad = addedEvent.Projects.Select(p => p.ProjectFilePath).ToHashSet();
				}
				else
				{
					remainingProjectFilesToLoad = solutionFile.ProjectFiles.ToHashSet();
				}
			}

			if (!snapshotHasBeenPopulated)
			{
				EventRouter.Publish(new InitialisationStatusUpdateEvent("Preparing solution for test execution"));

				LoadAdditionalFiles();

				snapshotHasBeenPopulated = true;
			}

			var projectsAdded = addedEvent.Projects.ToList();
			UnloadOutdatedProjects(projectsAdded);

			var addedComponents = new List<SnapshotComponent>();
			// Receives the paths of projects whose factory returned null.
			var remainingFiles = new HashSet<FilePath>();

			LoadAddedProjectsInPhases(projectsAdded, addedComponents, remainingFiles, addedEvent.VisualStudioVersion);

			if (snapshot.Config.InferProjectReferencesUsingAssemblyNames)
				RemoveDuplicateInferredReferences();

			FilterComponentsForPhaseRestrictions(addedComponents);

			ResolveAssemblyReferences(addedComponents);

			// The local remainingFiles set is passed here, not the field; the parameter of
			// ApplySolutionWideWarnings shadows the field's name.
			ApplySolutionWideWarnings(snapshot.SnapshotComponents, remainingFiles);

			OnSnapshotComponentAdded(addedComponents.ToArray());

			// If projects are still pending, completion is deferred to the scheduled check rather
			// than waiting indefinitely for them.
			if (remainingProjectFilesToLoad.Count == 0)
				AllProjectsAdded();
			else
				timeDelayedSlidingAction.ScheduleAction(OnCheckInitialisationComplete, null, TimeSpan.FromSeconds(8));
		}

		/// <summary>
		/// Publishes AllProjectsAddedEvent at most once per enable cycle, whichever caller gets
		/// here first.
		/// </summary>
		private void AllProjectsAdded()
		{
			lock (initialisationLockObject)
			{
				if (allProjectsAddedEventHasBeenPublished)
					return;

				allProjectsAddedEventHasBeenPublished = true;
				ServiceLocator.Get<ILogger>().LogLine(LogVerbosity.Detailed, "All projects reported as loaded, publishing event");
				EventRouter.Publish(new AllProjectsAddedEvent());
			}
		}

		/// <summary>
		/// Turns assembly references into project references when their file name matches exactly
		/// one component's build-XML assembly name, compared case-insensitively. A name shared by
		/// several components only produces a conflict warning and keeps the reference. A match
		/// that already exists as a real project reference is left alone. Otherwise the assembly
		/// reference is removed, and it is replaced by a project reference unless it is marked
		/// IsRelated.
		/// </summary>
		private void RemoveDuplicateInferredReferences()
		{
			var componentLookupByName = snapshot.SnapshotComponents.Where(c => c.LoadOutput != null).ToLookup(c => c.LoadOutput.AssemblyNameInBuildXml, c => c, StringComparer.CurrentCultureIgnoreCase);

			bool addedProjectReference = false;

			foreach (var component in snapshot.SnapshotComponents)
			{
				for (int index = 0; index < component.AssemblyReferences.Count; index++)
				{
					var reference = component.AssemblyReferences[index];

					var referenceName = reference.File.Path.GetExtensionlessFileName();
					var matchingComponents = componentLookupByName.TryGet(referenceName);
					if (matchingComponents == null || !matchingComponents.Any())
						continue;

					if (matchingComponents.Count() > 1)
						CreateInferredReferenceConflictWarning(component, matchingComponents);
					else
					{
						var conflictingComponent = matchingComponents.First();

						// If we already have a project that declares the same assembly as an actual project reference, then do not create an inferred reference.
						bool hasDuplicateProjectReferenceFilePath = component.ProjectReferences.Any(p => p.File.Path == conflictingComponent.ProjFilePath);
						if (hasDuplicateProjectReferenceFilePath)
							continue;

						if (!reference.IsRelated)
						{
							AddProjectReferenceFromAssemblyReference(component, conflictingComponent, reference);
							addedProjectReference = true;
						}

						// Decrementing compensates for RemoveAt: removing index 2 shifts the old
						// index 3 down to 2, and the loop's increment revisits 2, so no reference
						// is skipped.
						component.AssemblyReferences.RemoveAt(index);
						index--;
					}
				}
			}

			// Adding a project reference can change dependencies anywhere, so every component is
			// re-resolved.
			if (addedProjectReference)
				snapshot.SnapshotComponents.Do(ResolveComponentDependencies);
		}

		/// <summary>
		/// The warning text lists one absolute project path per line for each component claiming
		/// the same assembly name.
		/// </summary>
		private void CreateInferredReferenceConflictWarning(SnapshotComponent component, IEnumerable<SnapshotComponent> matchingComponents)
		{
			var builder = new StringBuilder();
			foreach (var match in matchingComponents)
				builder.AppendLine(match.ProjFilePath.AbsolutePath);

			component.AddWarning(DuplicateInferredReference.Id, builder.ToString());
		}

		/// <summary>
		/// The new reference points at the project file, copies the old reference's file
		/// properties, and is hashed from the project file.
		/// </summary>
		private static void AddProjectReferenceFromAssemblyReference(SnapshotComponent component, SnapshotComponent conflictingComponent, AssemblyReference reference)
		{
			var referenceToAdd = new AssemblyReference(conflictingComponent.ProjFilePath);
			foreach (var property in reference.File.Properties)
				referenceToAdd.File.Properties.Add(property.Key, property.Value);

			referenceToAdd.Hash = ServiceLocator.Get<IHashCache>().GetHashForFile(referenceToAdd.File.Path);

			component.ProjectReferences.Add(referenceToAdd);
			ServiceLocator.Get<ILogger>().LogLine("Resolved inferred project reference {0} from {1} to {2}", component.DteName, referenceToAdd.File.Path, reference.File.Path);
		}

		/// <summary>
		/// Expands each config pattern relative to the solution directory and replaces
		/// snapshot.Members with hashed entries. Distinct drops files that match more than one
		/// pattern.
		/// </summary>
		private void LoadAdditionalFiles()
		{
			var fileHashCache = ServiceLocator.Get<IHashCache>();
			var log = ServiceLocator.Get<ILogger>();

			var filesToAdd = new List<FilePath>();
			foreach (var pattern in snapshot.Config.AdditionalFilesForGridProcessing)
			{
				log.LogLine("Loading additional files from file path {0}", pattern);
				var filePaths = snapshot.SolutionFilePath.Directory.ResolveFilesUsingExpression(pattern);
				log.LogLine("Additional files was resolved as {0}", filePaths.Count);
				filesToAdd.AddRange(filePaths);
			}

			snapshot.Members.Clear();
			foreach (var file in filesToAdd.Distinct())
				snapshot.Members.Add(new SnapshotMember(file, fileHashCache.GetHashForFile(file)));
		}

		/// <summary>
		/// The whole loop runs inside one DoWithErrorHandling call; each component is resolved
		/// against the full component list with a fresh empty list as the third argument.
		/// </summary>
		private void ResolveAssemblyReferences(IList<SnapshotComponent> components)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				foreach (var newComponent in components)
					ComponentDependencyResolver.ResolveComponentDependencies(newComponent, snapshot.SnapshotComponents, new List<AssemblyReference>());
			});
		}

		/// <summary>
		/// Adds LostReference warnings rather than removing anything. It collects the assembly
		/// names of this batch, falling back to the project file name, and flags direct assembly
		/// references whose file name matches one. For example, a reference to lib\Core.dll in a
		/// batch holding assembly "core" yields the warning text "Core".
		/// </summary>
		private void FilterComponentsForPhaseRestrictions(IList<SnapshotComponent> newComponents)
		{
			var allAssemblyReferences = newComponents.Where(c => c.LoadOutput != null).Select(a => a.LoadOutput.AssemblyNameInBuildXml ?? a.ProjFilePath.GetExtensionlessFileName()).ToHashSet((IEqualityComparer<string>)StringComparer.InvariantCultureIgnoreCase);
			foreach (var newComponent in newComponents)
			{
				var projectReferenceNames = newComponent.AssemblyReferences.Where(r => !r.File.IsIndirectReference).Select(a => Path.GetFileNameWithoutExtension(a.File.Path.AbsolutePath)).Distinct().Where(allAssemblyReferences.Contains).ToArray();
				if (projectReferenceNames.Any())
					newComponent.AddWarning(LostReference.Id, projectReferenceNames.JoinAsStrings(", "));
			}
		}

		/// <summary>
		/// Recomputes the warning for each component from scratch: it is added listing project
		/// references found in the given set, or removed when none are found. The builder is reused
		/// and cleared for each component.
		/// </summary>
		private void ApplySolutionWideWarnings(IList<SnapshotComponent> processedProjects, HashSet<FilePath> remainingProjectFilesToLoad)
		{
			var ignoredProjectFiles = new StringBuilder();
			foreach (var component in processedProjects)
			{
				ignoredProjectFiles.Clear();
				foreach (var projectReference in component.ProjectReferences)
				{
					if (remainingProjectFilesToLoad.Contains(projectReference.File.Path))
						ignoredProjectFiles.AppendLine(projectReference.File.ToString());
				}

				if (ignoredProjectFiles.Length > 0)
					component.AddWarning(MissingOrIgnoredProjectReference.Id, ignoredProjectFiles.ToString());
				else
					component.RemoveWarning(MissingOrIgnoredProjectReference.Id);
			}
		}

		/// <summary>
		/// Project paths in one event must be distinct, or ToDictionary throws. A matched component
		/// whose build XML compares equal with == is kept, marked as no longer loaded from file,
		/// and dropped from the batch. Otherwise it is removed and the grid is told, and its path
		/// goes back to pending so the batch reloads it.
		/// </summary>
		private void UnloadOutdatedProjects(List<DteProject> projectsAdded)
		{
			Dictionary<FilePath, DteProject> projectsAddedLookup = projectsAdded.ToDictionary((project) => project.ProjectFilePath);
			// Copied because OnDteProjectRemoved removes from snapshotComponents during the loop.
			foreach (var existingComponentWrapper in snapshotComponents.ToArray())
			{
				var matchedAddedProjectLookup = projectsAddedLookup.TryGet(existingComponentWrapper.Component.ProjFilePath);
				if (matchedAddedProjectLookup == null)
					continue;

				if (existingComponentWrapper.Component.BuildXml == matchedAddedProjectLookup.ProjectXml)
				{
					existingComponentWrapper.Component.IsLoadedFromFile = false;
					projectsAdded.Remove(matchedAddedProjectLookup);
				}
				else
				{
					remainingProjectFilesToLoad.Add(matchedAddedProjectLookup.ProjectFilePath);

					OnDteProjectRemoved(matchedAddedProjectLookup.ProjectFilePath);
					OnSnapshotComponentRemoved(existingComponentWrapper.Component);
				}
			}
		}

		/// <summary>
		/// Loads each project in the batch, publishing progress as current count plus one out of
		/// pending plus current; for example, 2 loaded and 4 pending gives 3 of 6. addedComponents
		/// accumulates across the whole recursive pass.
		/// </summary>
		private void LoadAddedProjectsInPhases(IList<DteProject> projectsAdded, IList<SnapshotComponent> addedComponents, HashSet<FilePath> remainingFiles, VisualStudioVersion visualStudioVersion)
		{
			bool addedAnyComponents = false;

			foreach (var projectAdded in projectsAdded)
			{
				ServiceLocator.Get<ILogger>().LogLine("Loading added project file. " + remainingProjectFilesToLoad.Count + " project files still need to be loaded before enabling nCrunch. There are currently " + snapshot.SnapshotComponents.Count);

				if (!allProjectsAddedEventHasBeenPublished)
					EventRouter.Publish(new InitialisationLoadingProjectsEvent(snapshot.SnapshotComponents.Count + 1, remainingProjectFilesToLoad.Count + snapshot.SnapshotComponents.Count));

				var addedComponent = OnDteProjectChanged(projectAdded.ProjectFilePath, projectAdded.ProjectXml, projectAdded.IsLoadedFromFile, visualStudioVersion);

				if (addedComponent == null)
					remainingFiles.Add(projectAdded.ProjectFilePath);
				else
				{
					addedComponents.Add(addedComponent);
					addedAnyComponents = true;
				}
			}

			// Newly added components may reference further project files, so a scan for them
			// follows; the recursion stops once a pass adds nothing.
			if (addedAnyComponents)
				LoadAddedProjectsInPhases(addedComponents, remainingFiles, visualStudioVersion);
		}

		/// <summary>
		/// Gathers assembly references from every component whose files exist on disk and whose
		/// names differ from the component's own original assembly name, deduplicated by path. Only
		/// files that parse as build XML are loaded, as projects read from file; binary references
		/// drop out in LoadBuildXml.
		/// </summary>
		private void LoadAddedProjectsInPhases(IList<SnapshotComponent> componentsAdded, HashSet<FilePath> remainingFiles, VisualStudioVersion visualStudioVersion)
		{
			var projectReferences = new List<AssemblyReference>();

			snapshot.SnapshotComponents.Do(c => projectReferences.AddRange(c.AssemblyReferences.Where(a => File.Exists(a.File.Path) && !a.File.Path.GetExtensionlessFileName().Equals(c.OriginalBuildXmlAssemblyName, StringComparison.InvariantCultureIgnoreCase))));
			projectReferences = projectReferences.Distinct(new LambdaComparer<AssemblyReference>(a => a.File.Path)).ToList();

			var projectReferenceBuildXmls = new List<DteProject>();
			foreach (var r in projectReferences)
			{
				var buildXml = LoadBuildXml(r.File.Path);
				if (buildXml != null)
					projectReferenceBuildXmls.Add(new DteProject(r.File.Path, buildXml, true));
			}
			if (projectReferenceBuildXmls.Count > 0)
				LoadAddedProjectsInPhases(projectReferenceBuildXmls, componentsAdded, remainingFiles, visualStudioVersion);
		}

		/// <summary>
		/// Rescan used after a removal or file change. Unlike OnDteProjectsAdded, it skips inferred
		/// references, lost-reference warnings and reference resolution, and it always ends by
		/// publishing InitialisationCompletedEvent.
		/// </summary>
		private void LoadAllProjectsInPhases(VisualStudioVersion visualStudioVersion)
		{
			var componentsAdded = new List<SnapshotComponent>();
			var remainingFiles = new HashSet<FilePath>();

			LoadAddedProjectsInPhases(componentsAdded, remainingFiles, visualStudioVersion);

			ApplySolutionWideWarnings(snapshot.SnapshotComponents, remainingFiles);

			OnSnapshotComponentAdded(componentsAdded.ToArray());

			EventRouter.Publish(new InitialisationCompletedEvent());
		}

		/// <summary>
		/// Any failure to read or parse gives null; the caller uses this to skip non-project files.
		/// </summary>
		private BuildXml LoadBuildXml(FilePath buildXmlPath)
		{
			try
			{
				return new BuildXml(buildXmlPath.ReadContentAsString());
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// An empty batch changes nothing. Otherwise one version bump covers the batch, every
		/// component is sent with that same number, and a single event lists them all.
		/// </summary>
		private void OnSnapshotComponentAdded(params SnapshotComponent[] addedComponents)
		{
			if (addedComponents.Length == 0)
				return;

			snapshot.Version++;
			foreach (var newComponent in addedComponents)
				ServiceLocator.Get<IGridClient>().AddComponent(newComponent, snapshot.Version);

			EventRouter.Publish(new ComponentsAddedEvent(addedComponents.ToArray()));
		}

		/// <summary>
		/// Removal counterpart: bumps the version, removes by UniqueName on the grid, and
		/// attributes the event to the local grid client.
		/// </summary>
		private void OnSnapshotComponentRemoved(SnapshotComponent component)
		{
			snapshot.Version++;
			ServiceLocator.Get<IGridClient>().RemoveComponent(component.UniqueName, snapshot.Version);

			EventRouter.Publish(new ComponentRemovedEvent(component, GridClientId.Local));
		}

		/// <summary>
		/// Ignored when the project was never in the snapshot; otherwise the grid is notified and
		/// referenced projects are rescanned with the removed component's VisualStudioVersion.
		/// </summary>
		private void OnDteProjectRemoved(DteProjectRemovedEvent removedEvent)
		{
			if (!isCurrentlyEnabled)
				return;

			var snapshotComponent = OnDteProjectRemoved(removedEvent.ProjectFilePath);
			if (snapshotComponent == null)
				return;

			OnSnapshotComponentRemoved(snapshotComponent);

			LoadAllProjectsInPhases(snapshotComponent.VisualStudioVersion);
		}

		/// <summary>
		/// Rebuilds a component from new XML, carrying over IsLoadedFromFile and
		/// VisualStudioVersion from the old component.
		/// </summary>
		private void OnDteProjectChanged(DteProjectChangedEvent changedEvent)
		{
			if (!isCurrentlyEnabled)
				return;

			var oldSnapshotComponent = OnDteProjectRemoved(changedEvent.ProjectFilePath);
			var newSnapshotComponent = OnDteProjectChanged(changedEvent.ProjectFilePath, changedEvent.ProjectXml, oldSnapshotComponent.IsLoadedFromFile, oldSnapshotComponent.VisualStudioVersion);

			if (snapshot.Config.InferProjectReferencesUsingAssemblyNames)
				RemoveDuplicateInferredReferences();

			// The old component is withdrawn from the grid before its replacement is added.
			// Resolution of both is queued to run later rather than done inline.
			OnSnapshotComponentRemoved(oldSnapshotComponent);
			if (newSnapshotComponent != null)
				OnSnapshotComponentAdded(newSnapshotComponent);

			QueuedActionHandler.QueueCoreAction(delegate { ResolveAssemblyReferences(new SnapshotComponent[] { oldSnapshotComponent, newSnapshotComponent }); });
		}

		/// <summary>
		/// Stores the preference as bool.ToString output, "True" or "False".
		/// </summary>
		public IDictionary<string, string> GetUserSettings()
		{
			var settings = new Dictionary<string, string>();
			settings.Add(AutoEnableSystemSettingKey, currentlyEnabled.ToString());
			return settings;
		}

		/// <summary>
		/// A missing key reads as "False", and test mode forces true; a value bool.Parse cannot
		/// read throws FormatException.
		/// </summary>
		public void SetUserSettings(IDictionary<string, string> allSettings)
		{
			var value = allSettings.TryGet(AutoEnableSystemSettingKey) ?? false.ToString();
			currentlyEnabled = bool.Parse(value) || TestModeDetector.IsInTestMode;
		}

		/// <summary>
		/// Sets both the runtime gate and the persisted preference.
		/// </summary>
		private void OnSystemEnabled(SystemEnabledEvent enabledEvent)
		{
			isCurrentlyEnabled = true;
			currentlyEnabled = true;
		}

		/// <summary>
		/// Callback for the scheduled check; the state argument is unused.
		/// </summary>
		private void OnCheckInitialisationComplete(object state)
		{
			AllProjectsAdded();
		}

		/// <summary>
		/// Method-group form used by RemoveDuplicateInferredReferences to re-resolve every
		/// component.
		/// </summary>
		private void ResolveComponentDependencies(SnapshotComponent component)
		{
			ComponentDependencyResolver.ResolveComponentDependencies(component, snapshot.SnapshotComponents, new List<AssemblyReference>());
		}

		private sealed partial class SnapshotComponentWrapper
		{
			private SnapshotComponent component;
			/// <summary>
			/// Indexes members by file path for the item update and invalidate handlers.
			/// </summary>
			private readonly Dictionary<FilePath, SnapshotComponentMember> membersByFilePath = new Dictionary<FilePath, SnapshotComponentMember>();

			/// <summary>
			/// The index is filled once, from the members the component holds when it is wrapped.
			/// </summary>
			public SnapshotComponentWrapper(SnapshotComponent component)
			{
				Component = component;
				component.Members.Do(AddMember);
			}
		}
	}
}
