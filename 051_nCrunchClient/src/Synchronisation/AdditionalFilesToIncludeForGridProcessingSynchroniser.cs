/*
 * Watches the top-level directories holding the snapshot's member files and reports files that
 * match the wildcard expressions in the AdditionalFilesForGridProcessing client setting, which are
 * matched relative to the solution directory. Watcher handlers run on the watchers' threads. Each
 * handler adds a created, deleted or changed entry to a locked buffer and schedules flushBuffer
 * through a TimeDelayedSlidingAction with a 1.5 second delay. The flush runs on the core action
 * queue, where it orders the entries newest first, drops superseded duplicates and publishes one
 * AdditionalFilesToIncludeChangedEvent. An AllProjectsAddedEvent rebuilds the watchers from the
 * current settings and snapshot, and a SystemDisabledEvent disposes them and empties the wildcard
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using nCrunch.Client.Model.DelayedBuild;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.Events;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;

namespace nCrunch.Client.Synchronisation
{
	public class AdditionalFilesToIncludeForGridProcessingSynchroniser
	{
		/// <summary>
		/// Holds one watcher per directory created by startWatching; stopWatching disposes and
		/// clears them.
		/// </summary>
		private readonly IList<DirectoryTreeWatcher> _watchers = new List<DirectoryTreeWatcher>();
		private HashSet<FilePath> _watchedFiles;
		/// <summary>
		/// Wildcard expressions that each path is tested against; systemDisabledEvent replaces them
		/// with an empty list, which makes every path fail to match.
		/// </summary>
		private AdditionalFilesToIncludeForGridProcessing _filesToIncludeForGridProcessing;
		private FilePath _solutionFilePath;
		/// <summary>
		/// The int argument is always passed as 0 and is ignored by flushBuffer.
		/// </summary>
		private readonly TimeDelayedSlidingAction<int> _flushBufferAction;
		/// <summary>
		/// Shared between watcher threads, which append, and the core action queue, which reads and
		/// clears, so every access locks the list itself.
		/// </summary>
		private readonly List<FileBufferEntry> _bufferEntries;

		/// <summary>
		/// startWatching reads ClientSettings and ISnapshot from ServiceLocator, so both must be
		/// registered before this constructor runs.
		/// </summary>
		public AdditionalFilesToIncludeForGridProcessingSynchroniser(FilePath solutionFilePath)
		{
			_solutionFilePath = solutionFilePath;
			EventRouter.SubscribeTo<AllProjectsAddedEvent>(allProjectsLoaded);
			EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabledEvent);

			_flushBufferAction = new TimeDelayedSlidingAction<int>(true);
			_bufferEntries = new List<FileBufferEntry>();

			startWatching();
		}

		private void addEntryToBuffer(FileBufferEntry entry)
		{
			lock (_bufferEntries)
				_bufferEntries.Add(entry);

			// Scheduling happens outside the lock, so a watcher thread never holds the buffer lock
			// while the flush is being scheduled.
			_flushBufferAction.ScheduleAction(flushBuffer, 0, TimeSpan.FromSeconds(1.5));
		}

		private void flushBuffer(int notused)
		{
			// The buffer is read and cleared on the core action queue, while the watcher handlers
			// add to it from their own threads, so both hold its lock.
			QueuedActionHandler.QueueCoreAction(() =>
			{
				lock (_bufferEntries)
				{
					//Reverse so that newest items are first.
					_bufferEntries.Reverse();

					// This must follow the Reverse, so that for each file the newest entry is the
					// one kept and older equal entries are removed.
					stripIrrelevantStructuralFileChanges();

					// Each entry has exactly one of the three subclass types, so every entry left
					// after stripping lands in exactly one array.
					EventRouter.Publish(new AdditionalFilesToIncludeChangedEvent(
						_bufferEntries.OfType<CreatedFileBufferEntry>().Select(f => f.ChangedFile).ToArray(),
						_bufferEntries.OfType<DeletedFileBufferEntry>().Select(f => f.ChangedFile).ToArray(),
						_bufferEntries.OfType<ChangedFileBufferEntry>().Select(f => f.ChangedFile).ToArray()));

					_bufferEntries.Clear();
				}
			}, silentAction: true);
		}

		/// <summary>
		/// Entries are equal only when they have the same subclass and the same path. If the file
		/// exists, or the entry is a deletion, the newest entry stays and older equal ones are
		/// removed. Otherwise the entry is removed together with its older duplicates. Example,
		/// newest first, [Changed(a), Created(b), Changed(a)]: if a exists, the result is
		/// [Changed(a), Created(b)]; if a is gone, it is [Created(b)].
		/// </summary>
		private void stripIrrelevantStructuralFileChanges()
		{
			for (var x = 0; x < _bufferEntries.Count; x++)
			{
				var item = _bufferEntries[x];

				if (item == null)
					continue;

				int index;
				if (item.ChangedFile.Exists())
					index = x + 1; //The file exists now, so ignore all structural changes before this.
				else if (_bufferEntries[x] is DeletedFileBufferEntry)
					index = x + 1; //This is a deleted file entry, so ignore all structural changes before this.
				else
					index = x; //The file is gone now, and this is not a deleted file entry, so there's nothing to ignore.

				while (index < _bufferEntries.Count)
				{
					var prospectiveDuplicate = _bufferEntries[index];
					if (prospectiveDuplicate != null && prospectiveDuplicate.Equals(item))
						_bufferEntries.RemoveAt(index);
					else
						index++;
				}
			}
		}

		private void systemDisabledEvent(SystemDisabledEvent obj)
		{
			stopWatching();

			_filesToIncludeForGridProcessing = new AdditionalFilesToIncludeForGridProcessing(new string[0]);
		}

		private void stopWatching()
		{
			_watchedFiles = new HashSet<FilePath>();

			foreach (var watcher in _watchers)
			{
				watcher.Dispose();
			}

			_watchers.Clear();
		}

		private void startWatching()
		{
			// Runs from the constructor and again whenever all projects are added, after the
			// existing watchers are stopped so they are not kept alongside the new ones.
			_filesToIncludeForGridProcessing = ServiceLocator.Get<ClientSettings>().AdditionalFilesForGridProcessing.Get();

			var snapshot = ServiceLocator.Get<ISnapshot>();

			_watchedFiles = new HashSet<FilePath>(snapshot.Members.Select(x => x.FilePath));

			var distinctDirectories = DirectoryPath.GetUniqueListOfTopLevelDirectories(snapshot.Members.Select(x => x.FilePath));

			foreach (var distinctDirectory in distinctDirectories)
			{
				Logger.LogLine("Watching {0} to detect changes to the wildcards specified under AdditionalFilesToIncludeForGridProcessing", distinctDirectory);

				var watcher = new DirectoryTreeWatcher(distinctDirectory);
				watcher.Changed += watcherOnChanged;
				watcher.Deleted += watcherOnDeleted;
				watcher.Renamed += watcherOnRenamed;
				watcher.Created += watcherOnCreated;

				// Handlers are attached before raising is enabled, so no event arrives before a
				// handler is in place.
				watcher.EnableRaisingEvents();

				_watchers.Add(watcher);
			}
		}

		private void watcherOnCreated(object sender, FileSystemEventArgs e)
		{
			var filePath = FilePath.FromAbsolutePath(e.FullPath);

			if (fileIsIncludedInGridNodeSettingsWildCard(filePath))
				addEntryToBuffer(new CreatedFileBufferEntry(filePath));
		}

		/// <summary>
		/// A rename is split into a deletion of the old path and a creation of the new one, each
		/// filtered separately, so a rename into or out of a matching name reports only the
		/// matching side.
		/// </summary>
		private void watcherOnRenamed(object sender, RenamedEventArgs e)
		{
			var oldFilePath = FilePath.FromAbsolutePath(e.OldFullPath);
			var newFilePath = FilePath.FromAbsolutePath(e.FullPath);

			if (fileIsIncludedInGridNodeSettingsWildCard(oldFilePath))
				addEntryToBuffer(new DeletedFileBufferEntry(oldFilePath));

			if (fileIsIncludedInGridNodeSettingsWildCard(newFilePath))
				addEntryToBuffer(new CreatedFileBufferEntry(newFilePath));
		}

		private void watcherOnDeleted(object sender, FileSystemEventArgs e)
		{
			var filePath = FilePath.FromAbsolutePath(e.FullPath);

			if (fileIsIncludedInGridNodeSettingsWildCard(filePath))
				addEntryToBuffer(new DeletedFileBufferEntry(filePath));
		}

		private void watcherOnChanged(object sender, FileSystemEventArgs e)
		{
			var filePath = FilePath.FromAbsolutePath(e.FullPath);

			if (fileIsIncludedInGridNodeSettingsWildCard(filePath))
				addEntryToBuffer(new ChangedFileBufferEntry(filePath));
		}

		/// <summary>
		/// Returns true if any expression matches; an empty expression list returns false for every
		/// path.
		/// </summary>
		private bool fileIsIncludedInGridNodeSettingsWildCard(FilePath path)
		{
			return _filesToIncludeForGridProcessing.Values.Any(f =>
				_solutionFilePath.Directory.FileMatchesWithExpression(path, f));
		}

		/// <summary>
		/// The restart picks up both the current setting and the current snapshot's member
		/// directories.
		/// </summary>
		private void allProjectsLoaded(AllProjectsAddedEvent obj)
		{
			stopWatching();
			startWatching();
		}

		/// <summary>
		/// Equals compares the exact runtime type as well as the path, so Created(a) and Changed(a)
		/// are not duplicates of each other.
		/// </summary>
		private class FileBufferEntry
		{
			public FilePath ChangedFile { get; }

			public FileBufferEntry(FilePath changedFile)
			{
				ChangedFile = changedFile;
			}

			protected bool Equals(FileBufferEntry other)
			{
				return Equals(ChangedFile, other.ChangedFile);
			}

			public override bool Equals(object obj)
			{
				if (obj is null)
					return false;
				if (ReferenceEquals(this, obj))
					return true;
				if (obj.GetType() != GetType())
					return false;
				return Equals((FileBufferEntry)obj);
			}

			public override int GetHashCode()
			{
				return ChangedFile is null ? 0 : ChangedFile.GetHashCode();
			}
		}

		private class ChangedFileBufferEntry : FileBufferEntry
		{
			public ChangedFileBufferEntry(FilePath changedFile) : base(changedFile)
			{
			}
		}

		private class DeletedFileBufferEntry : FileBufferEntry
		{
			public DeletedFileBufferEntry(FilePath changedFile) : base(changedFile)
			{
			}
		}

		private class CreatedFileBufferEntry : FileBufferEntry
		{
			public CreatedFileBufferEntry(FilePath changedFile) : base(changedFile)
			{
			}

		}
	}
}
