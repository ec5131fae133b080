using System.Collections.Generic;
using System.IO;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Common.Containers;
using nCrunch.Core.ProjectItems;

namespace nCrunch.Client.Synchronisation
{
	/// <summary>
	/// Watches one component's directories. Member, reference, project and assets files raise
	/// changed events; for project-system components, creates and deletes are also raised unless
	/// the file is excluded.
	/// </summary>
	public class ComponentFileSystemSynchroniser
	{
		private readonly IList<DirectoryTreeWatcher> _watchers = new List<DirectoryTreeWatcher>();
		private SnapshotComponent _component;
		private HashSet<FilePath> _watchedFiles;
		private FilePath _projectAssetsFile;

		public void StartWatchingFileSystemForChangesToComponent(SnapshotComponent component)
		{
			_component = component;

			_watchedFiles = new HashSet<FilePath>(
				component.Members.Select(m => m.FilePath)
					.Concat(_component.AssemblyReferences.Select(r => r.File.Path)));
			// The project file is watched even though it is not a member.
			_watchedFiles.Add(_component.ProjFilePath);

			if (_component.ProjectAssetsJson != null)
			{
				_watchedFiles.Add(_component.ProjectAssetsJson.FilePathOnClient);
				_projectAssetsFile = _component.ProjectAssetsJson.FilePathOnClient;
			}

			var distinctDirectories = ComponentWatchedDirectoriesResolver.GetDirectoryPathsToWatchForComponent(component);

			foreach (var distinctDirectory in distinctDirectories)
			{
				Logger.LogLine("Component {0} is now watching {1}", component.DteName, distinctDirectory);

				var watcher = new DirectoryTreeWatcher(distinctDirectory);
				watcher.Changed += watcherChanged;
				watcher.Deleted += watcherDeleted;
				watcher.Renamed += watcherRenamed;
				watcher.Created += watcherCreated;

				watcher.EnableRaisingEvents();

				_watchers.Add(watcher);
			}

			// The assets file may have been written before the watchers started, so its creation
			// is published here or it would never be reported.
			if (_component.ProjectAssetsJson != null && _component.ProjectAssetsJson.IsMissing && _component.ProjectAssetsJson.FilePathOnClient.Exists())
			{
				Logger.LogLine("Sending late notification for the creation of project assets file at '" + _component.ProjectAssetsJson.FilePathOnClient + "'");
				EventRouter.Publish(new FsFileCreatedEvent(_component, _component.ProjectAssetsJson.FilePathOnClient));
			}
		}

		public void StopWatchingFiles()
		{
			// The list is not cleared, so starting again adds watchers on top of these.
			_watchers.Do(x => x.Dispose());
		}

		/// <summary>
		/// Only components whose load output lists excluded default items take the create/delete
		/// path. Others report only known files as changed.
		/// </summary>
		private bool isCPSComponent => _component.LoadOutput?.ExcludedDefaultItems != null;

		private void watcherDeleted(object sender, FileSystemEventArgs e)
		{
			var filePath = FilePath.FromAbsolutePath(e.FullPath);
			if (isCPSComponent)
			{
				if (!fileIsExcluded(filePath))
					EventRouter.Publish(new FsFileDeletedEvent(_component, filePath));
			}
			else
				fileChanged(filePath);
		}

		private void watcherCreated(object sender, FileSystemEventArgs e)
		{
			var filePath = FilePath.FromAbsolutePath(e.FullPath);
			if (isCPSComponent)
			{
				if (!fileIsExcluded(filePath))
					EventRouter.Publish(new FsFileCreatedEvent(_component, filePath));
			}
			else
				fileChanged(filePath);
		}

		private void watcherRenamed(object sender, RenamedEventArgs e)
		{
			var oldFilePath = FilePath.FromAbsolutePath(e.OldFullPath);
			var newFilePath = FilePath.FromAbsolutePath(e.FullPath);
			if (isCPSComponent)
			{
				if (!fileIsExcluded(oldFilePath))
					EventRouter.Publish(new FsFileDeletedEvent(_component, oldFilePath));

				if (!fileIsExcluded(newFilePath))
					EventRouter.Publish(new FsFileCreatedEvent(_component, newFilePath));
			}
			else
			{
				// Renames of known files raise changed events for both paths; unknown paths are
				// ignored.
				fileChanged(oldFilePath);
				fileChanged(newFilePath);
			}
		}

		private void fileChanged(FilePath filePath)
		{
			if (_watchedFiles.Contains(filePath))
				EventRouter.Publish(new FsFileChangedEvent(_component, filePath));
		}

		private void watcherChanged(object sender, FileSystemEventArgs e)
		{
			fileChanged(FilePath.FromAbsolutePath(e.FullPath));
		}

		/// <summary>
		/// Checks run in order: the assets file, then shared build configuration files, are kept
		/// before the default item exclusions are applied.
		/// </summary>
		private bool fileIsExcluded(FilePath filePath)
		{
			if (filePath == _projectAssetsFile)
				return false; // Project Assets files are always included, despite our CPS API suggesting otherwise

			var snapshot = ServiceLocator.TryGet<ISnapshot>();
			// With no snapshot loaded, every file is treated as excluded.
			if (snapshot is null)
				return true;

			var cacheStorageDir = snapshot.CacheStorageDirectoryPath;
			if (cacheStorageDir != null &&
			    (filePath.IsContainedInDirectory(cacheStorageDir) ||
			     filePath.AbsolutePath.CompareCaseInsensitive(cacheStorageDir.AbsolutePath)))
			{
				return true;
			}

			var localRdiDataResolver = ServiceLocator.TryGet<nCrunch.Core.RuntimeDataInspection.IRdiLocalDataResolver>();
			var locaRdiSplitSnapshot = localRdiDataResolver?.SplitSnapshot;
			if (locaRdiSplitSnapshot is not null)
			{
				foreach (var split in locaRdiSplitSnapshot.Snapshots)
				{
					if (split is null)
						continue;

					if (filePath.IsContainedInDirectory(split.StoragePath))
						return true;
				}
			}

			if (snapshot.SolutionFilePath is not null && filePath.IsContainedInDirectory(snapshot.SolutionFilePath.Directory.GetDirectory(".vs")))
			{
				/*
				 *	The ".vs" folder in a Visual Studio solution directory stores "instrumentation" data.
				 *	In .NET (Core / Framework / MAUI etc) this data does not belong to the output of any given project or 'component'.
				 *	Visual Studio inserts artifacts here without warning during nCrunch initialization or inter-nCrunch builds,
				 *	which can force nCrunch into another iteration of builds.
				 *	This affects some versions of Visual Studio more than others. In general this code should be allowed to remain to aid performance,
				 *	but if future versions of VS produce excessive noise in files here, it can be re-included.
				 *	In example, nCrunch v5.24.0.3 exhibits notable performance improvements from this change in Visual Studio 2019 v16.11.*
				 */
				return true;
			}

			// Content members of shared build configuration files are kept, even where default
			// item rules would drop them.
			if (SharedBuildConfigurationFile.IsContentMember(_component, filePath))
				return false;

			if (_component.LoadOutput is null || _component.LoadOutput.ExcludedDefaultItems is null ||
			    _component.LoadOutput.ExcludedDefaultItems.FileIsExcluded(_component.ProjFilePath, filePath))
			{
				return true;
			}

			if (filePath.GetFileName().StartsWith("nCrunchTemp_"))
				return true;

			var extension = filePath.GetExtension();
			// The extension is compared without a dot, e.g. "tmp" for "a.tmp". Editor backups
			// ending in "~" are also dropped.
			if (extension.CompareCaseInsensitive("tmp") || extension.EndsWith("~"))
				return true;

			return false;
		}
	}
}
