/*
 * Collects file-system and IDE project events into a buffer and, after a short delay, turns them
 * into project reloads or in-place content updates. Each event handler wraps its event in a
 * BufferEntry and schedules flushBuffer. The flush runs as a queued core action: it reverses the
 * buffer so the newest entries come first, prunes structural entries, publishes one
 * ProjectChangedEvent per affected project, and reloads changed files only for projects not being
 * reloaded. File reloads bump the shared snapshot version, push the update to the grid client and
 * publish an update event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using nCrunch.Client.Grid;
using nCrunch.Client.Model;
using nCrunch.Client.Model.DelayedBuild;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.Events;
using nCrunch.Core.Hashing;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;

namespace nCrunch.Client.Synchronisation
{
	public class ProjectSynchronisationBuffer
	{
		private readonly IComponentMemberFileLoader _fileLoader;
		/// <summary>
		/// Used to skip reloading members whose documents are open in a window.
		/// </summary>
		private readonly CoreDocumentWindowMonitor _windowMonitor;
		/// <summary>
		/// Drives the delayed flush; flushBuffer ignores its int argument.
		/// </summary>
		private readonly TimeDelayedSlidingAction<int> _flushBufferAction;
		private readonly List<BufferEntry> _bufferEntries;

		public ProjectSynchronisationBuffer()
		{
			EventRouter.SubscribeTo<FsFileChangedEvent>(fileChanged);
			EventRouter.SubscribeTo<FsFileCreatedEvent>(fileCreated);
			EventRouter.SubscribeTo<FsFileDeletedEvent>(fileDeleted);
			EventRouter.SubscribeTo<DteProjectChangedEvent>(projectChangedInIDE);

			_windowMonitor = new CoreDocumentWindowMonitor();
			_fileLoader = ServiceLocator.Get<IComponentMemberFileLoader>();
			_flushBufferAction = new TimeDelayedSlidingAction<int>(true);
			_bufferEntries = new List<BufferEntry>();
		}

		private void addEntryToBuffer(BufferEntry entry)
		{
			_bufferEntries.Add(entry);
			// Every added entry schedules flushBuffer with a 1.5 second delay (0 days, 0 h, 0 min,
			// 1 s, 500 ms) and a payload of 0.
			_flushBufferAction.ScheduleAction(flushBuffer, 0, new TimeSpan(0, 0, 0, 1, 500));
		}

		private void flushBuffer(int notUsed)
		{
			QueuedActionHandler.QueueCoreAction(() =>
			{
				// After reversing, index 0 holds the newest entry, so FirstOrDefault lookups such
				// as getPrimaryProjectChange pick the most recent match. Pruning must run before
				// getChangedProjects, because it can turn created or deleted entries into plain
				// changes or drop them.
				_bufferEntries.Reverse();
				stripIrrelevantStructuralFileChanges();

				var changedProjects = getChangedProjects();

				// If a project changed, don't sync any file changes in that project
				var changedFiles = getChangedFiles(changedProjects);

				// The else branch covers projects found only through created or deleted entries,
				// which have no ProjectChangedBufferEntry. They are published as an assets-file
				// change with no XML and no forced reload.
				foreach (var changedProject in changedProjects)
				{
					var primaryChange = getPrimaryProjectChange(changedProject.ProjectFilePath);

					if (primaryChange != null)
						EventRouter.Publish(new ProjectChangedEvent(changedProject.ProjectFilePath, primaryChange.ProjectChangeSource, primaryChange.BuildXml, changedProject.ForceReload));
					else
						EventRouter.Publish(new ProjectChangedEvent(changedProject.ProjectFilePath, ProjectChangeSource.FromProjectAssetsFileModifcation, null, false));
				}

				// A file reported by several components is processed once for each of them.
				foreach (var changedFile in changedFiles)
				{
					foreach (var component in getComponentsForChangedFile(changedFile))
						processFileChange(component, changedFile);
				}

				// Entries are cleared only after every change has been published and processed.
				_bufferEntries.Clear();
			});
		}

		/// <summary>
		/// Example: newest first, the buffer holds a change without XML and then one with XML for
		/// the same project. The first query returns the XML entry, so the second query is never
		/// evaluated.
		/// </summary>
		private ProjectChangedBufferEntry getPrimaryProjectChange(FilePath projectFilePath)
		{
			// Prefer project changes with project build XML, because these are events where the IDE knows the project structure has definitely changed
			return
				_bufferEntries.OfType<ProjectChangedBufferEntry>().FirstOrDefault(e => e.ProjectFilePath == projectFilePath && e.BuildXml != null) ??
				_bufferEntries.OfType<ProjectChangedBufferEntry>().FirstOrDefault(e => e.ProjectFilePath == projectFilePath);
		}

		/// <summary>
		/// Only FileChangedBufferEntry entries count here. Structural entries that survived pruning
		/// never cause a content reload.
		/// </summary>
		private HashSet<SnapshotComponent> getComponentsForChangedFile(FilePath changedFile)
		{
			return _bufferEntries
				.OfType<FileChangedBufferEntry>()
				.Where(e => e.FilePath == changedFile)
				.Select(e => e.Component)
				.ToHashSet();
		}

		/// <summary>
		/// Created and deleted entries are gathered first, then IDE project changes. Each project
		/// path appears once, and every path is marked ForceReload true.
		/// </summary>
		private List<ChangedProjectPath> getChangedProjects()
		{
			var changedProjectPaths = new List<ChangedProjectPath>();

			foreach (var entry in _bufferEntries)
			{
				if (entry is FileCreatedBufferEntry || entry is FileDeletedBufferEntry)
				{
					if (!changedProjectPaths.Any(c => c.ProjectFilePath == entry.ProjectFilePath))
						changedProjectPaths.Add(new ChangedProjectPath(entry.ProjectFilePath, true));
				}
			}

			foreach (var entry in _bufferEntries)
			{
				if (entry is ProjectChangedBufferEntry)
				{
					if (!changedProjectPaths.Any(c => c.ProjectFilePath == entry.ProjectFilePath))
						changedProjectPaths.Add(new ChangedProjectPath(entry.ProjectFilePath, true));
				}
			}

			return changedProjectPaths;
		}

		/// <summary>
		/// Using a set removes duplicate notifications, so each file is reloaded once per flush.
		/// </summary>
		private HashSet<FilePath> getChangedFiles(List<ChangedProjectPath> changedProjects)
		{
			return _bufferEntries
				.OfType<FileChangedBufferEntry>()
				.Where(e => !changedProjects.Any(p => p.ProjectFilePath == e.ProjectFilePath))
				.Select(e => e.FilePath)
				.ToHashSet();
		}

		/// <summary>
		/// For each created or deleted entry, checks whether the file is in the component and
		/// whether it is on disk. In both places, the entry is replaced by a
		/// FileChangedBufferEntry. In exactly one, the structural entry is kept. In neither, the
		/// removal scan starts at the entry itself, so it is discarded. Every following entry for
		/// the same file and project is then removed.
		/// </summary>
		private void stripIrrelevantStructuralFileChanges()
		{
			for (var i = 0; i < _bufferEntries.Count; i++)
			{
				if (!(_bufferEntries[i] is StructuralFileBufferEntry))
					continue;

				var entry = ((StructuralFileBufferEntry)_bufferEntries[i]);
				var existsInProject = chectFileExistsInProject(entry);
				var existsOnDisk = entry.FilePath.Exists();
				int searchStart;

				if (existsInProject && existsOnDisk)
				{
					// Replace the structural change with a regular file change as a structural change will be recognized in the FileChangedBufferEntry handling logic
					_bufferEntries[i] = new FileChangedBufferEntry(entry.Component, entry.FilePath);
					searchStart = i + 1;
				}
				else if ((!existsInProject && existsOnDisk) || (existsInProject && !existsOnDisk))
				{
					// This file change is for a file that has either been added or removed in visual studio, but no FileChangedBufferEntry exists which means the file hasn't changed -- ignore immediately
					searchStart = i + 1;
				}
				else
				{
					searchStart = i;
				}

				// j advances only when nothing is removed, because RemoveAt shifts the next entry
				// into index j.
				for (var j = searchStart; j < _bufferEntries.Count;)
				{
					// If this entry is a file change, and a structural change was performed at an earlier point, and the file change is for a later point, then that file change should be
					// removed, because the load from disk has already been performed to update the content of the file as seen by the whole Snapshot.
					// Note for clarity, we're removing the later file change event, because the structural change event contains that file content, but the file change event does not as it expects them to load from disk
					if (!(_bufferEntries[j] is FileBufferEntry) ||
					    ((FileBufferEntry)_bufferEntries[j]).FilePath != entry.FilePath ||
					    ((FileBufferEntry)_bufferEntries[j]).ProjectFilePath != entry.ProjectFilePath)
					{
						j++;
						continue;
					}

					_bufferEntries.RemoveAt(j);
				}
			}
		}

		/// <summary>
		/// project.assets.json is judged by the component's assets record when one exists. Any
		/// other file counts as in the project when its path is a member key.
		/// </summary>
		private static bool chectFileExistsInProject(StructuralFileBufferEntry entry)
		{
			if (entry.FilePath.GetFileName().CompareCaseInsensitive("project.assets.json") && entry.Component.ProjectAssetsJson != null)
				return !entry.Component.ProjectAssetsJson.IsMissing;

			return entry.Component.MembersByFilePath.ContainsKey(entry.FilePath);
		}

		#region Projects

		private void projectChangedInIDE(DteProjectChangedEvent e)
		{
			addEntryToBuffer(new ProjectChangedBufferEntry(e.ProjectFilePath, e.ProjectChangeSource, e.NewProjectXml));
		}

		#endregion

		#region Files

		private void fileDeleted(FsFileDeletedEvent e)
		{
			// If a project is missing any excluded default items, then it's from version of VS pre-2022
			// This means the fact that files on disk were hidden inside the IDE caused them to be omitted from the build, and so the
			// file delete (or rename as delete and create) should not inspire a project reload
			if (e.Component.LoadOutput.ExcludedDefaultItems == null)
				addEntryToBuffer(new FileChangedBufferEntry(e.Component, e.FilePath));
			else
				addEntryToBuffer(new FileDeletedBufferEntry(e.Component, e.FilePath));
		}

		private void fileCreated(FsFileCreatedEvent e)
		{
			addEntryToBuffer(new FileCreatedBufferEntry(e.Component, e.FilePath));
		}

		private void fileChanged(FsFileChangedEvent e)
		{
			addEntryToBuffer(new FileChangedBufferEntry(e.Component, e.FilePath));
		}

		/// <summary>
		/// Each IOException waits 100 ms and then requeues another attempt with one fewer
		/// remaining. With the default of 200, the 200th failure brings the count to 0 and logs
		/// instead, so at most 199 waits (about 20 seconds) occur.
		/// </summary>
		private void processFileChange(SnapshotComponent component, FilePath filePath, int loadAttemptsRemaining = 200)
		{
			try
			{
				tryToReloadData(component, filePath);
			}
			catch (System.IO.IOException)
			{
				if (--loadAttemptsRemaining <= 0)
				{
					Logger.LogLine(LogVerbosity.Errors,
						"After multiple attempts, unable to load data from the changed file: " + filePath);
					return;
				}

				Thread.Sleep(100);
				QueuedActionHandler.QueueCoreAction(() => processFileChange(component, filePath, loadAttemptsRemaining));
			}
		}

		/// <summary>
		/// One file may be a source member, an assembly reference, the project file itself or a
		/// build input. Matches are handled in that order, and the project-file case returns early
		/// after publishing a change with XML read from disk.
		/// </summary>
		private void tryToReloadData(SnapshotComponent component, FilePath filePath)
		{
			foreach (var sourceFile in component.Members)
			{
				// Members open in a document window are not reloaded from disk.
				if (sourceFile.FilePath != filePath || _windowMonitor.IsDocumentOpen(sourceFile.FilePath))
					continue;

				updateMemberContent(sourceFile, component);
			}

			foreach (var assemblyReference in component.AssemblyReferences)
			{
				if (assemblyReference.File.Path != filePath)
					continue;

				updateAssemblyReference(component, assemblyReference);
			}

			if (component.IsLoadedFromFile && component.ProjFilePath == filePath)
			{
				EventRouter.Publish(new ProjectChangedEvent(component.ProjFilePath, ProjectChangeSource.FromOutsideVsProjectFileModification, new BuildXml(component.ProjFilePath.ReadContentAsString())));
				return;
			}
			// The assets file triggers a change only when its current hash differs from the
			// recorded one. Import dependencies and shared Directory props content members trigger
			// it on any change.
			if ((component.ProjectAssetsJson != null && component.ProjectAssetsJson.FilePathOnClient == filePath && ServiceLocator.Get<IHashCache>().GetHashForFile(filePath) != component.ProjectAssetsJson.Hash ||
				(component.ImportDependencies.Contains(filePath) || SharedBuildConfigurationFile.IsContentMember(component, filePath)))
			)
			{
				EventRouter.Publish(new ProjectChangedEvent(component.ProjFilePath, ProjectChangeSource.FromProjectAssetsFileModifcation, null));
			}
		}

		/// <summary>
		/// An unchanged hash means there is nothing to do. A versioned test framework reference
		/// forces a project change instead of an in-place update. Otherwise the reference and
		/// snapshot versions are both bumped before the grid client is told, so the grid receives
		/// the new snapshot version with the new hash.
		/// </summary>
		private void updateAssemblyReference(SnapshotComponent component, AssemblyReference assemblyReference)
		{
			var newHash = ServiceLocator.Get<IHashCache>().GetHashForFile(assemblyReference.File.Path);
			if (assemblyReference.Hash == newHash)
				return;

			if (component.TestFrameworkSelection.CheckAssemblyFileIsVersionedFrameworkReference(assemblyReference.File.Path))
			{
				EventRouter.Publish(new ProjectChangedEvent(component.ProjFilePath, ProjectChangeSource.FromProjectAssetsFileModifcation, null));
				return;
			}

			assemblyReference.Version++;
			assemblyReference.Hash = newHash;

			var snapshot = ServiceLocator.Get<ISnapshot>();
			snapshot.Version++;
			ServiceLocator.Get<IGridClient>().SynchroniseReferencedAssemblyUpdate(assemblyReference.File.Path, snapshot.Version, assemblyReference.Hash);

			EventRouter.Publish(new ComponentAssemblyReferenceUpdatedEvent(component, assemblyReference));
		}

		private void updateMemberContent(SnapshotComponentMember member, SnapshotComponent component)
		{
			// A false result means the content was unchanged, so there is no version bump and no
			// event.
			if (!_fileLoader.LoadMemberContentIfChanged(member))
				return;

			var snapshot = ServiceLocator.Get<ISnapshot>();
			snapshot.Version++;
			ServiceLocator.Get<IGridClient>().SynchroniseComponentMemberUpdate(member, snapshot.Version);

			// The event carries whether the member matches any of the component's auto-build
			// exclusion specs.
			var excludeFromAutoBuild = ServiceLocator.Get<ClientSettings>().FilesExcludedFromAutoBuild.Get(component.UniqueName).Any(excludedFileSpec => excludedFileSpec.IsMatching(member.FilePath));

			EventRouter.Publish(new ComponentMemberUpdatedEvent(component, member, excludeFromAutoBuild));
		}

		#endregion

		/// <summary>
		/// Base entry keyed by its owning project file, which getChangedProjects and
		/// getChangedFiles use to group entries.
		/// </summary>
		private abstract class BufferEntry
		{
			protected BufferEntry(FilePath projectFilePath)
			{
				ProjectFilePath = projectFilePath;
			}

			public FilePath ProjectFilePath { get; private set; }
		}

		/// <summary>
		/// Carries the IDE's change source and, when known, the new project XML. A null BuildXml
		/// makes it the fallback choice in getPrimaryProjectChange.
		/// </summary>
		private class ProjectChangedBufferEntry : BufferEntry
		{
			public ProjectChangedBufferEntry(FilePath projectFilePath, ProjectChangeSource projectChangeSource, BuildXml buildXml)
				: base(projectFilePath)
			{
				ProjectChangeSource = projectChangeSource;
				BuildXml = buildXml;
			}

			public ProjectChangeSource ProjectChangeSource { get; private set; }
			public BuildXml BuildXml { get; private set; }
		}

		/// <summary>
		/// File entries take their project path from the component's ProjFilePath, so file and
		/// project entries of one project match on ProjectFilePath.
		/// </summary>
		private abstract class FileBufferEntry : BufferEntry
		{
			protected FileBufferEntry(SnapshotComponent component, FilePath filePath)
				: base(component.ProjFilePath)
			{
				FilePath = filePath;
				Component = component;
			}

			public SnapshotComponent Component { get; private set; }
			public FilePath FilePath { get; private set; }
		}

		/// <summary>
		/// Marks created and deleted entries, which stripIrrelevantStructuralFileChanges examines
		/// and getChangedProjects turns into project changes.
		/// </summary>
		private abstract class StructuralFileBufferEntry : FileBufferEntry
		{
			protected StructuralFileBufferEntry(SnapshotComponent component, FilePath filePath) : base(component, filePath)
			{
			}
		}

		private class FileCreatedBufferEntry : StructuralFileBufferEntry
		{
			public FileCreatedBufferEntry(SnapshotComponent component, FilePath filePath) : base(component, filePath)
			{
			}
		}

		private class FileDeletedBufferEntry : StructuralFileBufferEntry
		{
			public FileDeletedBufferEntry(SnapshotComponent component, FilePath filePath) : base(component, filePath)
			{
			}
		}

		private class FileChangedBufferEntry : FileBufferEntry
		{
			public FileChangedBufferEntry(SnapshotComponent component, FilePath filePath)
				: base(component, filePath)
			{
			}
		}

		/// <summary>
		/// A project to publish a change for. ForceReload is passed on only when a primary project
		/// change exists.
		/// </summary>
		private class ChangedProjectPath
		{
			public ChangedProjectPath(FilePath projectFilePath, bool forceReload)
			{
				ProjectFilePath = projectFilePath;
				ForceReload = forceReload;
			}

			public FilePath ProjectFilePath { get; }
			public bool ForceReload { get; }
		}
	}
}
