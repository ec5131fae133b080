/*
 * Keeps a solution snapshot in step with the IDE by reacting to routed events for project
 * additions, changes, unloads, removals, renames and document edits. Project additions run
 * ProjectLoadInitTask jobs on the initialisation queue. Each resulting component is registered
 * both in the local _components list and in the shared ISnapshot. The synchroniser then resolves
 * references between components, attaches warnings, and announces the new components to the grid
 * client and event subscribers with a bumped snapshot version. Document edits are written into the
 * matching members as versioned content, with line maps also applied to coverage data. Several
 * handlers do nothing until EngineEnabledEvent arrives, and SystemDisabledEvent tears all state
 * down so the next enable starts over.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Grid;
using nCrunch.Client.Initialisation;
using nCrunch.Client.Model;
using nCrunch.Client.Model.DelayedBuild;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Settings;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.Events;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.Grid;
using nCrunch.Core.Hashing;
using nCrunch.Core.PlatformTypes;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;
using static nCrunch.TestExecution.Warnings;

#endregion

namespace nCrunch.Client.Synchronisation
{
    /// <summary>
    /// Every handler runs from routed events; the only public surface is the constructor, which
    /// wires the subscriptions.
    /// </summary>
    public class SnapshotSynchroniser
    {
        /// <summary>
        /// One wrapper per component loaded through addCreatedComponentsToSnapshot, matched to
        /// snapshot components by project path plus target framework; removeComponent keeps this
        /// list and the snapshot in step.
        /// </summary>
        private readonly List<SynchronisedComponent> _components = new List<SynchronisedComponent>();
        private readonly ISnapshot _snapshot;
        /// <summary>
        /// Set by EngineEnabledEvent and cleared on disable; item, project-added, project-changed
        /// and project-removed handlers return early while it is false.
        /// </summary>
        private bool _isEnabled;
        /// <summary>
        /// Ensures the additional-files resolution task is queued only once between a solution open
        /// (or disable) and the next reset.
        /// </summary>
        private bool _snapshotMembersResolutionStarted;
        /// <summary>
        /// Becomes true in completeLoadingOfProjects; while false, each loaded project group
        /// publishes a progress event and the first-load completion steps are still pending.
        /// </summary>
        private bool _allProjectsAdded;
        /// <summary>
        /// Backing field for the lazily resolved FileLoader property.
        /// </summary>
        private IComponentMemberFileLoader _fileLoader;
        /// <summary>
        /// Project paths whose load produced no components; they feed the
        /// MissingOrIgnoredProjectReference warning. Entries are added on failed loads and only
        /// cleared on disable.
        /// </summary>
        private HashSet<FilePath> _missingProjectFilePaths = new HashSet<FilePath>();
        /// <summary>
        /// Null until the first DteProjectsAdded after open or disable. It then holds the project
        /// paths expected from the solution that have not yet produced a component group; whatever
        /// remains after loading is reported as an error.
        /// </summary>
        private HashSet<FilePath> _unloadedProjects;
        private nCrunch.Common.IDEDescriptor _ideDescriptor;
        /// <summary>
        /// Non-null while the first project load is in progress; only HasValue is read, to avoid
        /// publishing the initial progress event twice.
        /// </summary>
        private Guid? _projectLoadTrackedTaskId;
        private TimeDelayedSlidingAction<object> _projectLoadTimeout = new TimeDelayedSlidingAction<object>(true);
        /// <summary>
        /// Latest known text of documents open in the IDE, keyed by file path. It is replaced
        /// wholesale by the initial-content event, updated on each edit, and pruned on
        /// invalidation. Newly loaded components take their member text from it.
        /// </summary>
        private IDictionary<FilePath, string> _openDocumentContent;
        /// <summary>
        /// Serialises the ProjectLoadInitTask callbacks, which append to a shared result list and
        /// mutate _components, the snapshot and _unloadedProjects.
        /// </summary>
        private readonly object _asyncLoadLockHandle = new object();
        /// <summary>
        /// Created over the solution directory on the first project additions and disposed on
        /// disable.
        /// </summary>
        private nCrunch.Common.IO.DirectoryTreeWatcher _treeWatcher;

        /// <summary>
        /// Subscriptions are made before any solution is opened, so a null path simply defers
        /// opening until DteSolutionOpenedEvent arrives.
        /// </summary>
        public SnapshotSynchroniser(FilePath solutionFilePath)
        {
            _snapshot = ServiceLocator.Get<ISnapshot>();
            _openDocumentContent = new Dictionary<FilePath, string>();

            // Enabling only sets the flag; components are built when the IDE next reports
            // projects.
            EventRouter.SubscribeTo<EngineEnabledEvent>(x => _isEnabled = true);
            EventRouter.SubscribeTo<SystemDisabledEvent>(SystemDisabled);
            EventRouter.SubscribeTo<DteSolutionOpenedEvent>(e => openSolution(e.SolutionFilePath));
            EventRouter.SubscribeTo<DteProjectsAddedWithBuildXmlEvent>(DteProjectsAdded);
            EventRouter.SubscribeTo<ProjectChangedEvent>(ProjectChanged);
            EventRouter.SubscribeTo<DteProjectRemovedEvent>(DteProjectRemoved);
            EventRouter.SubscribeTo<DteProjectRenamedEvent>(DteProjectRenamed);
            EventRouter.SubscribeTo<DteProjectUnloadedEvent>(DteProjectUnloaded);
            EventRouter.SubscribeTo<DteProjectItemUpdatedEvent>(DteProjectItemUpdated);
            EventRouter.SubscribeTo<DteProjectItemInvalidatedEvent>(DteProjectItemInvalidated);
            EventRouter.SubscribeTo<ComponentProjectFileUpdatedEvent>(ComponentProjectFileUpdated);
            EventRouter.SubscribeTo<DteInitialOpenDocumentContentAvailableEvent>(InitialOpenDocumentContentAvailableEvent);

            if (solutionFilePath != null)
                openSolution(solutionFilePath);
        }

        /// <summary>
        /// Resolved from the service locator on first access and then cached for the lifetime of
        /// the synchroniser.
        /// </summary>
        private IComponentMemberFileLoader FileLoader
        {
            get
            {
                if (_fileLoader == null)
                    _fileLoader = ServiceLocator.Get<IComponentMemberFileLoader>();
                return _fileLoader;
            }
        }

        /// <summary>
        /// Disposes the watcher, resets every flag, removes each component from both the list and
        /// the snapshot with a removal notification per component, then clears the expected-project
        /// set, the missing paths and the snapshot members.
        /// </summary>
        private void SystemDisabled(SystemDisabledEvent e)
        {
            _treeWatcher?.Dispose();
            _treeWatcher = null;

            _isEnabled = false;
            _snapshotMembersResolutionStarted = false;
            _allProjectsAdded = false;

            // ToList takes a copy first because removeComponent removes entries from _components
            // while this loop runs.
            foreach (var component in _components.Select(c => c.Component).ToList())
            {
                removeComponent(component.ProjFilePath, component.TargetFramework);
                notifyComponentRemoved(component);
            }

            // Resetting to null makes the next DteProjectsAdded re-read the solution file to
            // rebuild the expected-project set.
            _unloadedProjects = null;
            _missingProjectFilePaths.Clear();

            _snapshot.ClearMembers();
        }

        /// <summary>
        /// Removes every component built from the updated project file (one per target framework)
        /// and announces each removal. It does not re-add them, but it re-resolves
        /// interdependencies using the descriptor and engine id of the last removed component.
        /// </summary>
        private void ComponentProjectFileUpdated(ComponentProjectFileUpdatedEvent e)
        {
            nCrunch.Common.IDEDescriptor? ideDescriptor = null;
            BuildEngineId buildEngineId = null;

            foreach (var component in getComponentsWithFilePath(e.ProjectFilePath))
            {
                nCrunch.Core.SnapshotComponent removedComponent = removeComponent(component.ProjFilePath, component.TargetFramework);
                // A null result means the snapshot no longer held that component; the handler
                // stops there without running the fix-up.
                if (removedComponent == null)
                    return;

                notifyComponentRemoved(removedComponent);

                ideDescriptor = removedComponent.IdeDescriptor;
                buildEngineId = removedComponent.BuildEngineId;
            }

            // Stays null when nothing was removed, so the interdependency fix-up is skipped.
            if (ideDescriptor != null)
                fixUpComponentInterdependencies(ideDescriptor.Value, buildEngineId);
        }

        /// <summary>
        /// Names the snapshot after the solution file without its extension, so "C:\src\App.sln"
        /// yields "App". Clearing both flags makes the next project additions re-run member
        /// resolution and the first-load completion.
        /// </summary>
        private void openSolution(FilePath solutionFilePath)
        {
            _snapshot.Name = solutionFilePath.GetExtensionlessFileName();
            _snapshot.SolutionFilePath = solutionFilePath;
            _snapshotMembersResolutionStarted = false;
            _allProjectsAdded = false;

            EventRouter.Publish(new SnapshotAddedEvent(_snapshot));
        }

        /// <summary>
        /// Returns its input unchanged; both the edit path and the initial-open-content path pass
        /// text through it before comparing.
        /// </summary>
        private static string tryNCrunchHackAgainstContent(string content)
        {
            return content;
        }

        /// <summary>
        /// Handles an edit to a document. It records the new text and registers any supplied line
        /// map. Then, for each component containing the file (the same file can belong to several
        /// components), it writes and synchronises the text only if it differs from the member's
        /// current content.
        /// </summary>
        private void DteProjectItemUpdated(DteProjectItemUpdatedEvent e)
        {
            if (!_isEnabled)
                return;

            // Stored before any comparison so that components loaded later still pick up this text
            // through applyInitialOpenDocumentContentToComponents.
            _openDocumentContent[e.ProjectItemFilePath] = e.NewContent.Content;

            var content = tryNCrunchHackAgainstContent(e.NewContent.Content);

            if (e.LineMapFromPreviousContent != null)
                EventRouter.Publish(new LineMapRegisteredEvent(e.ProjectItemFilePath, e.LineMapFromPreviousContent.Id));

            var containedInComponentsInSnapshot = false;
            foreach(SynchronisedComponent component in _components)
            {
                var member = component.GetComponentMember(e.ProjectItemFilePath);
                if (member == null)
                    continue;

                containedInComponentsInSnapshot = true;
                member.EnsureContentIsLoaded();
                // The comparison ignores carriage returns, so "a\r\nb" against "a\nb" counts as
                // unchanged and the update is only logged.
                if (!member.Content.EqualsIgnoringCarriageReturns(content))
                {
                    writeNewTextContentToMember(component.Component, member, content, e.LineMapFromPreviousContent);
                    synchroniseMemberUpdate(member, component);
                }
                else
                    Logger.LogLine(LogVerbosity.Detailed, $"Project item update for component {component} discarded because it has the same content as the existing member");
            }

            if (!containedInComponentsInSnapshot)
                Logger.LogLine(LogVerbosity.Detailed, "Project item update for " + e.ProjectItemFilePath + " discarded because it is not part of the tracked solution");
        }

        /// <summary>
        /// Increments the shared snapshot version, then sends the member to the grid client under
        /// that new version. The published event also says whether any of the component's
        /// auto-build exclusion specs match the member's path.
        /// </summary>
        private static void synchroniseMemberUpdate(SnapshotComponentMember member, SynchronisedComponent component)
        {
            var snapshot = ServiceLocator.Get<ISnapshot>();
            snapshot.Version++;

            if (member.Content == null)
                Logger.LogLine(LogVerbosity.Detailed, "Synchronising changed data with out-of-memory content");
            else
                Logger.LogLine(LogVerbosity.Detailed, "Synchronising changed data with in-memory content length " + member.Content.Length);
            
            ServiceLocator.Get<IGridClient>().SynchroniseComponentMemberUpdate(member, snapshot.Version);
            var autobuildDisabledForMember = ServiceLocator.Get<ClientSettings>().FilesExcludedFromAutoBuild.Get(component.Component.UniqueName)
                .Any(excludedFileSpec => excludedFileSpec.IsMatching(member.FilePath));
            EventRouter.Publish(new ComponentMemberUpdatedEvent(component.Component, member, autobuildDisabledForMember));
        }

        /// <summary>
        /// Forgets any cached open-document text for the path, so later component loads read from
        /// disk instead. Each member with that path is reloaded from disk and synchronised only if
        /// the loader reports a change.
        /// </summary>
        private void DteProjectItemInvalidated(DteProjectItemInvalidatedEvent e)
        {
            if (!_isEnabled)
                return;

            if (_openDocumentContent.ContainsKey(e.ProjectItemFilePath))
                _openDocumentContent.Remove(e.ProjectItemFilePath);

            foreach (SynchronisedComponent component in _components)
            {
                var member = component.GetComponentMember(e.ProjectItemFilePath);
                if (member != null &&
                    FileLoader.LoadMemberContentIfChanged(member))
                    synchroniseMemberUpdate(member, component);
            }
        }

        /// <summary>
        /// Detects the encoding from the file's bytes only when none is set yet. Callers need it
        /// because new content hashes are computed with ContentEncoding.
        /// </summary>
        private void ensureMemberHasCorrectEncoding(SnapshotComponentMember member)
        {
            if (member.TextEncoding == null)
            {
                member.TextEncoding = TextEncoding.Detect(member.FilePath.ReadContentAsBinary());
                Logger.LogLine("Identified {0} as encoding for {1}", member.TextEncoding.ContentEncoding, member.FilePath);
            }
        }

        /// <summary>
        /// Writes new text into a member. For code members, it increments the component's
        /// CodeVersion and uses the event's line map or one generated from the old and new text. It
        /// introduces the versioned content and remaps coverage lines if the model store knows the
        /// member. Other members get the text together with a fresh hash.
        /// </summary>
        private void writeNewTextContentToMember(SnapshotComponent component, SnapshotComponentMember member, string newContent, IdentifiableLineMap lineMap)
        {
            ensureMemberHasCorrectEncoding(member);

            var codeMember = member as CodeMember;
            if (codeMember != null)
            {
                component.CodeVersion++;
                // The map must be generated from codeMember.Content before
                // IntroduceVersionedContent replaces it.
                var map = lineMap == null ? LineMapGenerator.GenerateMapFromTextLineChanges(codeMember.Content, newContent) : lineMap.LineMap;
                codeMember.IntroduceVersionedContent(newContent, map);

                var modelDataStore = ServiceLocator.Get<IModelDataStore>();
                var modelCodeMember = modelDataStore.GetCodeMemberById(codeMember.Id);
                if (modelCodeMember != null)
                    modelDataStore.CoverageDatabase.MapLinesInDatabase(modelCodeMember, map);
            }
            else
            {
                // Any member that is not a CodeMember has to be a ContentMember here, otherwise
                // this cast throws InvalidCastException.
                var contentMember = (ContentMember)member;
                contentMember.IntroduceVersionedContent(newContent, new Hash(newContent, member.TextEncoding.ContentEncoding));
            }
        }

        /// <summary>
        /// Removes the wrapper from _components unconditionally, then removes the matching snapshot
        /// component. It returns null when the snapshot has none for that path and target
        /// framework.
        /// </summary>
        private SnapshotComponent removeComponent(FilePath projectFilePath, string targetFramework)
        {
            _components.RemoveAll(x => x.Component.ProjFilePath == projectFilePath && x.Component.TargetFramework == targetFramework);

            var snapshotComponent = _snapshot.GetSnapshotComponent(projectFilePath, targetFramework);
            if (snapshotComponent == null)
                return null;

            _snapshot.RemoveSnapshotComponent(snapshotComponent);
            Logger.LogLine("Removed component from snapshot: " + projectFilePath);

            return snapshotComponent;
        }

        /// <summary>
        /// Each call publishes a progress step of 1; it is called once on the first additions and
        /// once per loaded project group until all projects are added.
        /// </summary>
        private void updateProjectLoadTrackedTask()
        {
            EventRouter.Publish(new InitialisationInProgressEvent(1));
        }

        /// <summary>
        /// Main load path. Projects already tracked are diverted to change handling. On first use
        /// the expected-project set is built from the solution file and unreported projects are
        /// read from disk. The remaining projects are then loaded, references are inferred and
        /// resolved, warnings are attached and new components are announced. The first-load
        /// completion runs only once.
        /// </summary>
        private void DteProjectsAdded(DteProjectsAddedWithBuildXmlEvent e)
        {
            if (!_isEnabled)
                return;

            if(_treeWatcher == null)
            {
                _treeWatcher = new DirectoryTreeWatcher(_snapshot.SolutionFilePath.Directory);
                _treeWatcher.EnableRaisingEvents();
            }

            _ideDescriptor = e.IdeDescriptor;

            // Copied into a list because the following steps remove already-tracked projects from
            // it and append unreported ones.
            var projects = e.Projects.ToList();
            checkForAdditionsThatShouldBeTreatedAsChangeEvents(projects);

            // Runs only on the first additions after open or disable; later additions reuse the
            // set built here.
            if (_unloadedProjects == null)
            {
                var solutionFile = ServiceLocator.Get<ISolutionFile>();
                solutionFile.LoadFile(_snapshot.SolutionFilePath, e.IdeDescriptor.IdeVersion);

                // When the solution file lists no projects, the projects reported by this event
                // become the expected set instead.
                if (solutionFile.ProjectFiles.Length == 0)
                    _unloadedProjects = projects.Select(p => p.ProjectFilePath).ToHashSet();
                else
                    _unloadedProjects = solutionFile.ProjectFiles.ToHashSet();

                removeIgnoredProjects(_unloadedProjects);
                fetchUnreportedProjectsFromFileSystem(projects, _unloadedProjects);
            }

            if (!_allProjectsAdded && !_projectLoadTrackedTaskId.HasValue)
            {
                _projectLoadTrackedTaskId = Guid.NewGuid();
                updateProjectLoadTrackedTask();
            }

            // Queued once per reset; its callback, snapshotMembersResolved, replaces all snapshot
            // members with the additional files it resolves.
            if (!_snapshotMembersResolutionStarted)
            {
                var resolveAdditionalFilesInitTask =
                    new ResolveAdditionalFilesInitTask(
                        ServiceLocator.Get<ClientSettings>().AdditionalFilesForGridProcessing.Get().Values, _snapshot.SolutionFilePath.Directory, snapshotMembersResolved);
                ServiceLocator.Get<IInitialisationQueue>().AddTask(resolveAdditionalFilesInitTask);
                _snapshotMembersResolutionStarted = true;
            }

            var newComponents = new List<SnapshotComponent>();
            // Blocks until every queued load task has finished, so newComponents is complete when
            // this returns.
            createComponentsFromProjects(newComponents, projects, e.IdeDescriptor, e.BuildEngineId);

            // Inference runs before resolution so assembly references converted to project
            // references are included in the dependency refresh.
            if (ServiceLocator.Get<ClientSettings>().InferProjectReferencesUsingAssemblyNames.Get())
                inferProjectReferencesUsingAssemblyNames();

            // Resolves over the whole snapshot again, which can load further referenced project
            // files into newComponents.
            resolveComponentInterdependencies(newComponents, _ideDescriptor, e.BuildEngineId);
            // Lost-reference and output-directory checks cover only the new components, while the
            // missing-reference check refreshes warnings on every component in the snapshot.
            checkForLostReferences(newComponents);
            checkForAssemblyReferencesToBuildOutputDirectories(newComponents);
            checkForMissingOrIgnoredProjectReferences(_snapshot.SnapshotComponents);
            notifyNewComponentsAdded(newComponents.ToArray());

            completeLoadingOfProjects();
        }

        /// <summary>
        /// Replaces the whole map; entries recorded from earlier edits are discarded.
        /// </summary>
        private void InitialOpenDocumentContentAvailableEvent(DteInitialOpenDocumentContentAvailableEvent e)
        {
            _openDocumentContent = e.InitialOpenDocumentContent;
        }

        /// <summary>
        /// Any reported project that already has components in the snapshot is taken out of the
        /// list. An identical XML only marks those components as no longer loaded from file. A
        /// different XML is republished as a ProjectChangedEvent with source Synchroniser, which
        /// ProjectChanged maps to not loaded from file.
        /// </summary>
        private void checkForAdditionsThatShouldBeTreatedAsChangeEvents(List<DteProject> projects)
        {
            // Iterates a copy because matching projects are removed from the list inside the loop.
            foreach (var project in projects.ToArray())
            {
                foreach (SnapshotComponent component in getComponentsWithFilePath(project.ProjectFilePath))
                {
                    projects.Remove(project);

                    if (project.ProjectXml.IsSameAs(component.BuildXml))
                    {
                        component.IsLoadedFromFile = false;
                        continue;
                    }

                    EventRouter.Publish(new ProjectChangedEvent(project.ProjectFilePath, ProjectChangeSource.Synchroniser, project.ProjectXml));
                }
            }
        }

        /// <summary>
        /// Each expected project the IDE did not report is read from disk as UTF-8 and appended as
        /// a loaded-from-file project. Missing or unreadable files raise a global error and are
        /// dropped from the expected set, so checkForUnloadedProjects does not report them again.
        /// </summary>
        private void fetchUnreportedProjectsFromFileSystem(List<DteProject> projects, HashSet<FilePath> unloadedProjects)
        {
            var projectsWithData = projects.Select(p => p.ProjectFilePath).ToHashSet();
            foreach (var unloadedProject in unloadedProjects.ToArray())
            {
                if (!projectsWithData.Contains(unloadedProject))
                {
                    if (!unloadedProject.Exists())
                    {
                        GlobalErrorManager.TryAddError("Project '" + unloadedProject.GetExtensionlessFileName() + "' was not found", "The project file at '" + unloadedProject + "' could not be read from the file system because it was not found.");
                        unloadedProjects.Remove(unloadedProject);
                        continue;
                    }

                    string content;
                    try
                    {
                        content = unloadedProject.ReadContentAsString(Encoding.UTF8);
                    }
                    catch
                    {
                        GlobalErrorManager.TryAddError("Project '" + unloadedProject.GetExtensionlessFileName() + "' could not be loaded", "The project file at '" + unloadedProject + "' could not be read.  Make sure the file is not locked and the NCrunch engine has adequate permissions to read from it");
                        unloadedProjects.Remove(unloadedProject);
                        continue;
                    }
                    
                    projects.Add(new DteProject(unloadedProject, new BuildXml(content), true));
                }
            }
        }

        /// <summary>
        /// Runs inside the load callback under _asyncLoadLockHandle. It adds the group to the
        /// snapshot and drops the path from the expected set, even when the group is empty.
        /// </summary>
        private void componentGroupLoaded(FilePath projectFilePath, SnapshotComponent[] components)
        {
            if (!_allProjectsAdded)
                updateProjectLoadTrackedTask();

            addCreatedComponentsToSnapshot(projectFilePath, components);
            _unloadedProjects.Remove(projectFilePath);
        }

        /// <summary>
        /// Queues one ProjectLoadInitTask per project and waits for the queue to drain. Each
        /// callback either publishes ComponentLoadFailedEvent for an empty result or appends the
        /// components. When anything was created, it resolves interdependencies and then applies
        /// open-document text. Resolution can call back into this method with the same list, so
        /// loaded referenced projects end up in newComponents too.
        /// </summary>
        private void createComponentsFromProjects(IList<SnapshotComponent> newComponents, IList<DteProject> projects, nCrunch.Common.IDEDescriptor ideDescriptor, BuildEngineId buildEngineId)
        {
            var initialisationQueue = ServiceLocator.Get<IInitialisationQueue>();

            var componentsWereCreated = false;
            // The solution's additional-files setting is read per project, when each task is
            // created.
            foreach (var p in projects)
                initialisationQueue.AddTask(new ProjectLoadInitTask(p.ProjectFilePath, p.ProjectXml, _snapshot.SolutionFilePath, ServiceLocator.Get<ClientSettings>().AdditionalFilesToIncludeForSolution.Get().Values, p.IsLoadedFromFile, ideDescriptor, buildEngineId, (projectFilePath, components) =>
                {
                    lock (_asyncLoadLockHandle)
                    {
                        if (components.Length == 0)
                            EventRouter.Publish(new ComponentLoadFailedEvent(projectFilePath));
                        else
                        {
                            newComponents.AddRange(components);
                            componentsWereCreated = true;
                        }

                        componentGroupLoaded(projectFilePath, components);
                    }
                }));

            // Callers depend on this wait: newComponents and componentsWereCreated are only
            // complete after every callback has run.
            initialisationQueue.WaitUntilQueueIsClear();

            if (componentsWereCreated)
            {
                resolveComponentInterdependencies(newComponents, ideDescriptor, buildEngineId);
                applyInitialOpenDocumentContentToComponents(newComponents);
            }
        }

        /// <summary>
        /// Overwrites a freshly loaded member's text with the IDE's open-document text when that
        /// text is non-null and differs ignoring carriage returns. The member's existing version
        /// number is kept, and a hash is computed in the member's detected encoding.
        /// </summary>
        private void applyInitialOpenDocumentContentToComponents(IList<SnapshotComponent> newComponents)
        {
            foreach(var component in newComponents)
            {
                foreach(var member in component.Members)
                {
                    var content = _openDocumentContent.TryGet(member.FilePath);
                    content = tryNCrunchHackAgainstContent(content);
                    if (content != null && !content.EqualsIgnoringCarriageReturns(member.Content))
                    {
                        ensureMemberHasCorrectEncoding(member);
                        member.SetContentWithVersion(content, member.Version, new Hash(content, member.TextEncoding.ContentEncoding));
                    }
                }
            }
        }

        /// <summary>
        /// Loads a single project and returns everything created for it, including any referenced
        /// projects pulled in during resolution.
        /// </summary>
        private IList<SnapshotComponent> addComponents(FilePath projectFilePath, BuildXml projectXml, bool isLoadedFromFile, nCrunch.Common.IDEDescriptor ideDescriptor, BuildEngineId buildEngineId)
        {
            var newComponents = new List<SnapshotComponent>();
            createComponentsFromProjects(newComponents, new[] { new DteProject(projectFilePath, projectXml, isLoadedFromFile) }, ideDescriptor, buildEngineId);
            return newComponents;
        }

        /// <summary>
        /// Refreshes dependencies across the whole snapshot while the resolver collects assembly
        /// references. These are deduplicated by file path. Each reference whose file exists and
        /// parses as project XML is then loaded as a new loaded-from-file project. The recursion
        /// through createComponentsFromProjects ends once no such files remain.
        /// </summary>
        private void resolveComponentInterdependencies(IList<SnapshotComponent> newComponents, nCrunch.Common.IDEDescriptor ideDescriptor, BuildEngineId buildEngineId)
        {
            var projectReferencedAssemblies = new List<AssemblyReference>();
            ComponentDependencyResolver.RefreshAllComponentDependencies(_snapshot.SnapshotComponents, projectReferencedAssemblies);

            // Deduplication by path means two references to the same file load that project once.
            projectReferencedAssemblies = projectReferencedAssemblies.Distinct(new LambdaEqualityComparer<AssemblyReference>(d => d.File.Path)).ToList();

            var newProjectReferences = new List<DteProject>();
            foreach (var assemblyReference in projectReferencedAssemblies)
            {
                if (assemblyReference.File.Path.Exists())
                {
                    var buildXml = tryToReadProjectXmlFromFile(assemblyReference.File.Path);

                    if (buildXml != null)
                        newProjectReferences.Add(new DteProject(assemblyReference.File.Path, buildXml, true));
                }
            }

            if (newProjectReferences.Count > 0)
                createComponentsFromProjects(newComponents, newProjectReferences, ideDescriptor, buildEngineId);
        }

        /// <summary>
        /// Runs once per load cycle. For each distinct platform type class it calls
        /// AllProjectsLoaded on the first instance only, passing the largest BuildEngineId in the
        /// snapshot. For example, components with two platform type classes produce two calls. It
        /// then publishes AllProjectsAddedEvent, clears the tracked task id, reports leftover
        /// projects and marks the initialisation time.
        /// </summary>
        private void completeLoadingOfProjects()
        {
            if (_allProjectsAdded)
                return;
            _allProjectsAdded = true;

            Logger.LogLine(LogVerbosity.Diagnostic, "All projects have been loaded");
            // Max is evaluated only inside the loop body, which runs only when at least one
            // component has a platform type, so it never sees an empty sequence.
            foreach (var platformTypeGroup in _snapshot.SnapshotComponents.Select(c => c.PlatformType).WhereNotNull().GroupBy(platformType => platformType.GetType()))
                platformTypeGroup.First().AllProjectsLoaded(_snapshot.SnapshotComponents.Max(c => c.BuildEngineId), _ideDescriptor);

            EventRouter.Publish(new AllProjectsAddedEvent());

            _projectLoadTrackedTaskId = null;
            checkForUnloadedProjects();

            ServiceLocator.Get<IInitialisationQueue>().MarkInitialisationTime();
        }

        /// <summary>
        /// Lists every project still in the expected set, one per line, in a single global error.
        /// </summary>
        private void checkForUnloadedProjects()
        {
            if (_unloadedProjects.Count > 0)
                ServiceLocator.Get<GlobalErrorManager>().AddError(new GlobalError("NCrunch has been unable to detect specific projects in this solution",
                            "There are projects in this solution that have not been reported as loaded by the IDE during NCrunch initialisation.  It is possible that these projects are of an unusual type and NCrunch has been unable to correctly detect them, or they may be 'unloaded' in your IDE.\r\n\r\nIf these projects are not required for your NCrunch session, it is recommended that you ignore them using the NCrunch 'Ignore this component completely' configuration setting.\r\n\r\nThe following projects exist in this solution but could not be resolved by NCrunch during initialisation:\r\n\r\n" + _unloadedProjects.JoinAsStrings("\r\n"), true));
        }

        /// <summary>
        /// Loads each expected project's component configuration and drops those set to ignore the
        /// component completely. Errors are handled per project, so a failing configuration leaves
        /// that project in the set while the others are still checked.
        /// </summary>
        private void removeIgnoredProjects(HashSet<FilePath> unloadedProjects)
        {
            var unloadedProjectCopy = unloadedProjects.ToArray();
            foreach(var project in unloadedProjectCopy)
            {
                ErrorHandler.DoWithErrorHandling(() =>
                {

                    var componentUniqueName = new ComponentUniqueName(project, _snapshot.SolutionFilePath.Directory);

                    ServiceLocator.Get<IClientSettingsBlock>().LoadComponentConfig(componentUniqueName, project, null);

                    var ignoreThisComponentCompletely = ServiceLocator.Get<ClientSettings>().IgnoreThisComponentCompletely.Get(componentUniqueName);

                    if(ignoreThisComponentCompletely)
                        unloadedProjects.Remove(project);
                });
            }
        }

        /// <summary>
        /// Matches assembly references to components by assembly name, ignoring case. For example,
        /// "lib\Foo.Core.dll" matches a component whose assembly name is "foo.core". A unique match
        /// not already referenced as a project is converted (unless the reference is related) and
        /// the assembly reference is removed. Several matches only add a warning, and the reference
        /// stays.
        /// </summary>
        private void inferProjectReferencesUsingAssemblyNames()
        {
            var componentLookup = _snapshot.SnapshotComponents.Where(c => c.LoadOutput != null)
                .ToLookup(c => c.LoadOutput.AssemblyNameInBuildXml, c => c, StringComparer.CurrentCultureIgnoreCase);

            var anyChanges = false;

            foreach (var component in _snapshot.SnapshotComponents)
            {
                if (component.LoadOutput == null)
                    continue;

                for(var index = 0; index < component.AssemblyReferences.Count; index++)
                {
                    var reference = component.AssemblyReferences[index];

                    var assemblyName = reference.File.Path.GetExtensionlessFileName();

                    
                    // A null result and an empty result both mean no loaded component builds that
                    // assembly.
                    var referencedComponents = componentLookup.TryGet(assemblyName);
                    if (referencedComponents == null)
                        continue;

                    if (!referencedComponents.Any())
                        continue;

                    if (referencedComponents.Count() > 1)
                    {
                        warnAboutDuplicateInferredReference(component, referencedComponents);
                        continue;
                    }

                    var referencedComponent = referencedComponents.First();
                    var intendedProjectReferencePath = referencedComponent.ProjFilePath;
                    var alreadyReferencesThisProject = component.ProjectReferences.Any(p => p.File.Path == intendedProjectReferencePath);
                    // When the project is already referenced, the assembly reference is left in
                    // place.
                    if (alreadyReferencesThisProject)
                        continue;

                    if(!reference.IsRelated)
                    { 
                        convertAssemblyReferenceToProjectReference(component, referencedComponent, reference);
                        anyChanges = true;
                    }

                    // The assembly reference is removed whether or not it was converted; the
                    // decrement keeps the loop on the element that shifted into this index.
                    component.AssemblyReferences.RemoveAt(index);
                    index--;
                }
            }

            // Dependencies are refreshed only when at least one conversion added a project
            // reference.
            if (anyChanges)
                ComponentDependencyResolver.RefreshAllComponentDependencies(_snapshot.SnapshotComponents, new List<AssemblyReference>());
        }

        /// <summary>
        /// The warning text is the absolute path of each candidate project, one per line.
        /// </summary>
        private void warnAboutDuplicateInferredReference(SnapshotComponent referencingComponent, IEnumerable<SnapshotComponent> referencedComponents)
        {
            var referencedComponentsText = new StringBuilder();

            foreach (var referencedComponent in referencedComponents)
                referencedComponentsText.AppendLine(referencedComponent.ProjFilePath.AbsolutePath);

            referencingComponent.AddWarning(DuplicateInferredReference.Id, referencedComponentsText.ToString());
        }

        /// <summary>
        /// Builds a project reference pointing at the referenced component's project file. It
        /// copies the assembly reference's file properties onto it and hashes the project file
        /// through the hash cache.
        /// </summary>
        private static void convertAssemblyReferenceToProjectReference(SnapshotComponent referencingComponent, SnapshotComponent referencedComponent, AssemblyReference reference)
        {
            var projectReference = new AssemblyReference(referencedComponent.ProjFilePath);
            foreach(var kvp in reference.File.Properties)
                projectReference.File.Properties.Add(kvp.Key, kvp.Value);
            projectReference.Hash = ServiceLocator.Get<IHashCache>().GetHashForFile(projectReference.File.Path);
            referencingComponent.ProjectReferences.Add(projectReference);
            Logger.LogLine("Inferring project reference in {0} to {1} from assembly reference {2}", referencingComponent.DteName, projectReference.File.Path, reference.File.Path);
        }

        /// <summary>
        /// Callback from ResolveAdditionalFilesInitTask; the resolved list replaces every existing
        /// snapshot member.
        /// </summary>
        private void snapshotMembersResolved(IList<SnapshotMember> snapshotMembers)
        {
            _snapshot.ClearMembers();
            _snapshot.AddMembers(snapshotMembers);
        }

        /// <summary>
        /// Warns a component for each direct assembly reference located in the foreground build
        /// output directory of any component in the same list. For example, a reference to
        /// "X\bin\Debug\A.dll", where A builds to "X\bin\Debug", adds the warning. Errors are
        /// handled inside ErrorHandler.
        /// </summary>
        private void checkForAssemblyReferencesToBuildOutputDirectories(IList<SnapshotComponent> components)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var componentOutputDirectories = components.Where(c => c.LoadOutput != null && c.LoadOutput.ForegroundBuildOutputPath != null)
                    .Select(c => c.LoadOutput.ForegroundBuildOutputPath).ToHashSet();

                foreach (var component in components)
                {
                    var referencesToOutputDirectories = component.AssemblyReferences.Where(r => !r.File.IsIndirectReference && componentOutputDirectories.Contains(r.File.Path.Directory))
                        .Select(r => r.File.Path).ToArray();
                    if (referencesToOutputDirectories.Any())
                        component.AddWarning(AssemblyReferenceToBuildOutputDirectory.Id, referencesToOutputDirectories.JoinAsStrings("\r\n"));
                }
            });
        }

        /// <summary>
        /// Names each given component by its assembly name, or its project file name when none is
        /// set, ignoring case. Any direct assembly reference whose file name matches one of those
        /// names is reported. For example, "packages\Foo.dll" next to a loaded Foo project yields
        /// "Foo". References removed by inference beforehand are no longer seen here.
        /// </summary>
        private void checkForLostReferences(IList<SnapshotComponent> components)
        {
            var componentAssemblyNames = new HashSet<string>(components.Where(c => c.LoadOutput != null).Select(c => c.LoadOutput.AssemblyNameInBuildXml ?? c.ProjFilePath.GetExtensionlessFileName()), StringComparer.InvariantCultureIgnoreCase);

            foreach (var component in components)
            {
                var lostReferences = component.AssemblyReferences.Where(r => !r.File.IsIndirectReference).Select(r => Path.GetFileNameWithoutExtension(r.File.Path.AbsolutePath)).Distinct().Where(componentAssemblyNames.Contains).ToArray();

                if (lostReferences.Any())
                    component.AddWarning(LostReference.Id, lostReferences.JoinAsStrings("\r\n"));
            }
        }

        /// <summary>
        /// Sets or clears the warning on every given component, so each call reflects the current
        /// contents of _missingProjectFilePaths.
        /// </summary>
        private void checkForMissingOrIgnoredProjectReferences(IList<SnapshotComponent> components)
        {
            foreach (var component in components)
            {
                var warningText = new StringBuilder();
                foreach (var reference in component.ProjectReferences)
                {
                    if (_missingProjectFilePaths.Contains(reference.File.Path))
                        warningText.AppendLine(reference.File.ToString());
                }

                if (warningText.Length > 0)
                    component.AddWarning(MissingOrIgnoredProjectReference.Id, warningText.ToString());
                else
                    component.RemoveWarning(MissingOrIgnoredProjectReference.Id);
            }
        }

        /// <summary>
        /// An empty group records the path as missing. Each component is wrapped, added to the
        /// snapshot and has its member content loaded. Locked files and undecodable files become
        /// per-member load errors instead of exceptions. The member-added events are published for
        /// each member whether or not its load succeeded.
        /// </summary>
        private void addCreatedComponentsToSnapshot(FilePath projectFilePath, SnapshotComponent[] components)
        {
            if (components.Length == 0)
            {
                _missingProjectFilePaths.Add(projectFilePath);
                Logger.LogLine("Missing component from snapshot: " + projectFilePath);
            }

            foreach (var component in components)
            {
                _components.Add(new SynchronisedComponent(component));
                _snapshot.AddSnapshotComponent(component);
                Logger.LogLine("Added component to snapshot: " + component.ProjFilePath);

                var fileLoader = ServiceLocator.Get<IComponentMemberFileLoader>();
                foreach (var member in component.Members)
                {
                    try
                    {
                        fileLoader.LoadMemberContentIfChanged(member);

                        if (member.Content == null)
                            Logger.LogLine(LogVerbosity.Detailed, "Loaded member {0} with content stored on file", member.FilePath);
                        else
                            Logger.LogLine(LogVerbosity.Detailed, "Loaded member {0} with content stored in-memory ({1} bytes)", member.FilePath, member.Content.Length);
                    } catch(IOException)
                    {
                        component.LoadErrors.Add(new ComponentMemberLoadError() { Member = member, ErrorMessage = $"The source file '{member.FilePath}' is locked and cannot be opened" });
                    } catch (DecoderFallbackException)
                    {
                        component.LoadErrors.Add(new ComponentMemberLoadError() { Member = member, ErrorMessage = $"The source file '{member.FilePath}' has an invalid encoding and cannot be read"});
                    }

                    EventRouter.Publish(new ComponentMemberAddedSimplifiedEvent(member.FilePath));
                    EventRouter.Publish(new ComponentMemberAddedEvent(component, member));
                }
            }
        }

        /// <summary>
        /// Re-resolves references over the whole snapshot, which can load further referenced
        /// projects. It then refreshes missing-reference warnings everywhere and announces whatever
        /// was loaded.
        /// </summary>
        private void fixUpComponentInterdependencies(nCrunch.Common.IDEDescriptor ideDescriptor, BuildEngineId buildEngineId)
        {
            var newComponents = new List<SnapshotComponent>();
            resolveComponentInterdependencies(newComponents, ideDescriptor, buildEngineId);

            checkForMissingOrIgnoredProjectReferences(_snapshot.SnapshotComponents);
            notifyNewComponentsAdded(newComponents.ToArray());
        }

        /// <summary>
        /// Does nothing for an empty batch; otherwise bumps the version once, so every component in
        /// the batch reaches the grid client under the same version.
        /// </summary>
        private void notifyNewComponentsAdded(SnapshotComponent[] newComponents)
        {
            if (newComponents.Length == 0)
                return;

            _snapshot.Version++;

            foreach (var newComponent in newComponents)
                ServiceLocator.Get<IGridClient>().AddComponent(newComponent, _snapshot.Version);

            EventRouter.Publish(new ComponentsAddedSimplifiedEvent(newComponents.ToArray()));
            EventRouter.Publish(new ComponentsAddedEvent(newComponents.ToArray()));
        }

        /// <summary>
        /// Each removal gets its own version increment before the grid client is told.
        /// </summary>
        private void notifyComponentRemoved(SnapshotComponent component)
        {
            _snapshot.Version++;

            ServiceLocator.Get<IGridClient>().RemoveComponent(component.UniqueName, _snapshot.Version);
            EventRouter.Publish(new ComponentRemovedSimplifiedEvent(component.ProjFilePath, component.VisibleTargetFramework));
            EventRouter.Publish(new ComponentRemovedEvent(component, GridClientId.Local));
        }

        /// <summary>
        /// Returns null on any read or parse failure, which resolveComponentInterdependencies
        /// treats as not a project file.
        /// </summary>
        private BuildXml tryToReadProjectXmlFromFile(FilePath projectFilePath)
        {
            try
            {
                return new BuildXml(projectFilePath.ReadContentAsString(Encoding.UTF8));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only renames the component in the settings block; snapshot components are not changed
        /// here.
        /// </summary>
        private void DteProjectRenamed(DteProjectRenamedEvent e)
        {
            ServiceLocator.Get<IClientSettingsBlock>().RenameComponent(e.OldProjectFilePath, e.NewProjectFilePath);
        }

        /// <summary>
        /// A project file that no longer exists is treated as a removal. Otherwise each tracked
        /// component's XML is compared with the file on disk. An equal XML just marks the component
        /// as loaded from file. A different XML triggers a ProjectChangedEvent with source
        /// ProjectUnloaded, which ProjectChanged maps to loaded from file.
        /// </summary>
        private void DteProjectUnloaded(DteProjectUnloadedEvent e)
        {
            if (!e.ProjectFilePath.Exists())
            {
                EventRouter.Publish(new DteProjectRemovedEvent(e.ProjectFilePath));
                return;
            }

            foreach (var component in getComponentsWithFilePath(e.ProjectFilePath))
            {
                var newBuildXml = new BuildXml(e.ProjectFilePath.ReadContentAsString(Encoding.UTF8));

                if (newBuildXml.Equals(component.BuildXml))
                {
                    component.IsLoadedFromFile = true;
                    continue;
                }

                EventRouter.Publish(new ProjectChangedEvent(e.ProjectFilePath, ProjectChangeSource.ProjectUnloaded, newBuildXml));
            }
        }

        /// <summary>
        /// Returns a copy, one entry per target framework, so callers can remove components while
        /// iterating it.
        /// </summary>
        private SnapshotComponent[] getComponentsWithFilePath(FilePath projectFilePath)
        {
            return _components.Where(c => c.Component.ProjFilePath == projectFilePath).Select(c => c.Component).ToArray();
        }

        /// <summary>
        /// Removes and announces every component for the path that the snapshot still held. It then
        /// runs the interdependency fix-up with the last removed component's descriptor and engine
        /// id.
        /// </summary>
        private void DteProjectRemoved(DteProjectRemovedEvent e)
        {
            if (!_isEnabled)
                return;

            nCrunch.Common.IDEDescriptor? ideDescriptor = null;
            BuildEngineId buildEngineId = null;

            foreach (var component in getComponentsWithFilePath(e.ProjectFilePath))
            {
                if (removeComponent(component.ProjFilePath, component.TargetFramework) != null)
                {
                    ideDescriptor = component.IdeDescriptor;
                    buildEngineId = component.BuildEngineId;
                    notifyComponentRemoved(component);
                }
            }

            if (ideDescriptor != null)
                fixUpComponentInterdependencies(ideDescriptor.Value, buildEngineId);
        }

        /// <summary>
        /// Rebuilds a project's components when its XML or load source changed. Without
        /// ForceReload, a component is skipped when both its XML and its loaded-from-file flag
        /// already match. For example, a Synchroniser change with identical XML on a component not
        /// loaded from file does nothing. Otherwise the components are removed and the project is
        /// reloaded, and the announcement plus fix-up are queued as a core action.
        /// </summary>
        private void ProjectChanged(ProjectChangedEvent e)
        {
            if (!_isEnabled)
                return;

            var components = getComponentsWithFilePath(e.ProjectFilePath).ToList();

            if (components.Count == 0)
                return;

            bool isLoadedFromFile;
            switch (e.ProjectChangeSource)
            {
                case ProjectChangeSource.Synchroniser:
                    isLoadedFromFile = false;
                    break;
                case ProjectChangeSource.ProjectUnloaded:
                    isLoadedFromFile = true;
                    break;
                default:
                    // Other sources keep the loaded-from-file state of the first existing
                    // component.
                    isLoadedFromFile = components.First().IsLoadedFromFile;
                    break;
            }

            if (!e.ForceReload)
            {
                components.RemoveAll(
                    c =>
                        c.BuildXml.IsSameAs(e.NewProjectXml) &&
                            c.IsLoadedFromFile == isLoadedFromFile);
            }

            if (components.Count == 0)
                return;

            SnapshotComponent oneOfTheRemovedComponents = null;
            foreach (var component in components)
            {
                var removedComponent = removeComponent(component.ProjFilePath, component.TargetFramework);
                if (removedComponent != null)
                {
                    notifyComponentRemoved(removedComponent);
                    oneOfTheRemovedComponents = removedComponent;
                }
            }

            // Nothing is reloaded when the snapshot held none of the components being replaced.
            if (oneOfTheRemovedComponents == null)
                return;

            // A null new XML falls back to the removed component's XML, so a forced reload without
            // new XML reloads the same project definition.
            var addedComponents = addComponents(e.ProjectFilePath, e.NewProjectXml ?? oneOfTheRemovedComponents.BuildXml, isLoadedFromFile, oneOfTheRemovedComponents.IdeDescriptor, oneOfTheRemovedComponents.BuildEngineId).ToArray();

            if (ServiceLocator.Get<ClientSettings>().InferProjectReferencesUsingAssemblyNames.Get())
            {
                inferProjectReferencesUsingAssemblyNames();
            }

            // The announcement and interdependency fix-up run later through the core action queue
            // rather than inside this handler.
            QueuedActionHandler.QueueCoreAction(() =>
            {
                notifyNewComponentsAdded(addedComponents);
                fixUpComponentInterdependencies(oneOfTheRemovedComponents.IdeDescriptor, oneOfTheRemovedComponents.BuildEngineId);
            }, false);
        }

        /// <summary>
        /// Holds DTE's own dynamic component readings for comparison against snapshot data and communications of changes.
        /// </summary>
        private class SynchronisedComponent
        {
            /// <summary>
            /// Path-to-member map filled once in the constructor; members added to the component
            /// afterwards are not included, and duplicate paths make Add throw.
            /// </summary>
            private readonly Dictionary<FilePath, SnapshotComponentMember> _members = new Dictionary<FilePath, SnapshotComponentMember>();

            /// <summary>
            /// Wraps one snapshot component so member lookups by file path avoid scanning its
            /// member list.
            /// </summary>
            public SynchronisedComponent(SnapshotComponent component)
            {
                Component = component;
                component.Members.Do(x => _members.Add(x.FilePath, x));
            }

            public SnapshotComponent Component { get; private set; }

            /// <summary>
            /// Gets a project item that corresponds with the same file path in the project model
            /// </summary>
            /// <param name="filePath">The file path of the project item</param>
            /// <returns>A project item model object</returns>
            public SnapshotComponentMember GetComponentMember(FilePath filePath)
            {
                // Returns null when the path is not a member of this component, which callers use
                // to skip it.
                SnapshotComponentMember component;
                if (_members.TryGetValue(filePath, out component))
                    return component;

                return null;
            }
        }
    }
}
