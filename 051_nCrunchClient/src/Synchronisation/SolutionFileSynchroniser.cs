/*
 * Keeps the set of projects listed in the open solution file in step with that file on disk. A
 * FileSystemWatcher on the solution file turns any change into a reload that runs on a timer after
 * a short delay. reconcileProjectFiles compares a fresh list of project paths with the last known
 * set, reads the XML of the added projects, and then publishes removal and addition events. A
 * version counter guarded by _stateLock lets any newer change, or a disable, discard work that was
 * started for an older one. Retries of unreadable new projects are capped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.Threading;
using nCrunch.Compiler;
using nCrunch.Common.IO;

namespace nCrunch.Client.Synchronisation
{
	public sealed partial class SolutionFileSynchroniser
	{
		/// <summary>
		/// Retries allowed for one reload version after reading a new project fails; every
		/// scheduled reload resets the count.
		/// </summary>
		private const int _solutionReloadAttemptCount = 20;

		/// <summary>
		/// Each reload or retry runs this long after it is scheduled; a later schedule stops the
		/// earlier timer, so a quick run of writes gives one reload.
		/// </summary>
		private static readonly TimeSpan _solutionReloadDelay = TimeSpan.FromMilliseconds(250);

		private readonly IDEDescriptor _ideDescriptor;

		private readonly BuildEngineId _buildEngineId;

		/// <summary>
		/// Guards every mutable field below, because watcher callbacks run on thread-pool threads
		/// while the other handlers may run elsewhere.
		/// </summary>
		private readonly object _stateLock = new object();

		private FilePath _solutionFilePath;

		private FileSystemWatcher _fileSystemWatcher;

		private ITimer _solutionReloadTimer;

		private int _solutionReloadAttemptsRemaining;

		/// <summary>
		/// Raised by each scheduled reload and by disable, and carried by timers and queued work.
		/// E.g. two quick saves make versions 1 and 2, so any reconciliation still tagged 1 returns
		/// without effect.
		/// </summary>
		private int _solutionReloadVersion;

		private bool _isDisabled;

		/// <summary>
		/// Project paths from the last successful reconciliation; each new list is compared with
		/// this to find additions and removals.
		/// </summary>
		private HashSet<FilePath> _projectFiles = new HashSet<FilePath>();

		public SolutionFileSynchroniser(IDEDescriptor ideDescriptor, BuildEngineId buildEngineId)
		{
			_ideDescriptor = ideDescriptor;
			_buildEngineId = buildEngineId;

			EventRouter.SubscribeTo<DteSolutionOpenedEvent>(solutionOpened);
			EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled);
		}

		private void startWatching()
		{
			lock (_stateLock)
			{
				if (_isDisabled || _solutionFilePath == null)
				{
					return;
				}

				disposeFileSystemWatcher();

				// Watches only the solution file's own name in its directory, so creating,
				// deleting or renaming that file also triggers a reload.
				_fileSystemWatcher = new FileSystemWatcher(_solutionFilePath.Directory.AbsolutePath, _solutionFilePath.GetFileName());
				_fileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
				_fileSystemWatcher.Changed += solutionFileChanged;
				_fileSystemWatcher.Created += solutionFileChanged;
				_fileSystemWatcher.Deleted += solutionFileChanged;
				_fileSystemWatcher.Renamed += solutionFileChanged;
				_fileSystemWatcher.Error += fileSystemWatcherError;
				_fileSystemWatcher.EnableRaisingEvents = true;
			}

			Logger.LogLine(LogVerbosity.Normal, "Watching solution file for project changes at '" + _solutionFilePath + "'");
		}

		private void solutionFileChanged(object sender, FileSystemEventArgs e)
		{
			try
			{
				scheduleSolutionReload();
			}
			catch (Exception ex)
			{
				logError("Unable to schedule synchronisation after a change to solution file '" + _solutionFilePath + "'", ex);
			}
		}

		private void fileSystemWatcherError(object sender, ErrorEventArgs e)
		{
			try
			{
				logError("The solution file watcher failed for '" + _solutionFilePath + "' and will be restarted", e.GetException());
				// Rebuilds the watcher, disposing the failed one first, and then schedules a
				// reload to pick up changes that may have been missed while it was down.
				startWatching();
				scheduleSolutionReload();
			}
			catch (Exception ex)
			{
				logError("Unable to recover the solution file watcher for '" + _solutionFilePath + "'", ex);
			}
		}

		private void scheduleSolutionReload()
		{
			lock (_stateLock)
			{
				if (_isDisabled)
				{
					return;
				}

				// A new version makes work in flight for earlier versions stale, and the retry
				// budget starts again from 20.
				_solutionReloadVersion++;
				_solutionReloadAttemptsRemaining = _solutionReloadAttemptCount;

				scheduleSolutionReloadTimer(_solutionReloadVersion);
			}
		}

		private void scheduleSolutionReloadTimer(int solutionReloadVersion)
		{
			// Stopping the previous timer leaves only the latest schedule live; the callback
			// captures the version so the reload can tell if it has been superseded.
			_solutionReloadTimer?.Stop();

			_solutionReloadTimer = ServiceLocator.Get<ITimerFactory>().CreateTimer(
				_solutionReloadDelay,
				() => reloadSolutionFile(solutionReloadVersion),
				true,
				true,
				true);
		}

		/// <summary>
		/// Returns false if the system is disabled, a newer reload has superseded this one, or no
		/// attempts remain. Otherwise it uses up one attempt and reschedules the same version, so
		/// one reload can be retried 20 times after its first failure.
		/// </summary>
		private bool tryScheduleSolutionReloadRetry(int solutionReloadVersion)
		{
			lock (_stateLock)
			{
				if (_isDisabled || solutionReloadVersion != _solutionReloadVersion || _solutionReloadAttemptsRemaining == 0)
				{
					return false;
				}

				_solutionReloadAttemptsRemaining--;
				scheduleSolutionReloadTimer(solutionReloadVersion);
				return true;
			}
		}

		private void queueProjectReconciliation(FilePath[] projectFiles, int solutionReloadVersion)
		{
			// Runs reconciliation later through QueuedActionHandler, not on the calling thread,
			// with the version it was scheduled for.
			QueuedActionHandler.QueueCoreAction(() => reconcileProjectFiles(projectFiles, solutionReloadVersion));
		}

		private void reconcileProjectFiles(FilePath[] projectFiles, int solutionReloadVersion)
		{
			HashSet<FilePath> previousProjectFiles;
			FilePath solutionFilePath;
			lock (_stateLock)
			{
				if (_isDisabled || solutionReloadVersion != _solutionReloadVersion)
				{
					return;
				}

				// Copies the state under the lock; the slow project file reads below run outside
				// it.
				previousProjectFiles = new HashSet<FilePath>(_projectFiles);
				solutionFilePath = _solutionFilePath;
			}

			var currentProjectFiles = new HashSet<FilePath>(projectFiles);
			// E.g. previous {A, B} and current {B, C} give new {C} and removed {A}.
			var newProjectFiles = currentProjectFiles.Except(previousProjectFiles).ToArray();
			var removedProjectFiles = previousProjectFiles.Except(currentProjectFiles).ToArray();
			DteProject[] newDteProjects;
			try
			{
				// One failing read discards the whole batch; no state changes until every new
				// project has been read.
				newDteProjects = newProjectFiles
					.Select(projectFilePath => new DteProject(
						projectFilePath,
						new BuildXml(projectFilePath.ReadContentAsString(Encoding.UTF8)),
						isLoadedFromFile: true))
					.ToArray();
			}
			catch (Exception ex)
			{
				if (tryScheduleSolutionReloadRetry(solutionReloadVersion))
				{
					Logger.LogLine(
						LogVerbosity.Normal,
						"Unable to read a project newly added to solution file '" + solutionFilePath + "'.  The read will be retried.  " + ex);
					return;
				}

				logError("Unable to read projects newly added to solution file '" + solutionFilePath + "' after multiple attempts", ex);
				return;
			}

			lock (_stateLock)
			{
				// Checked again because a change or a disable may have come in while the files
				// were being read.
				if (_isDisabled || solutionReloadVersion != _solutionReloadVersion)
				{
					return;
				}

				// Success ends retrying for this version and commits the new set before any events
				// are published.
				_solutionReloadAttemptsRemaining = 0;
				_projectFiles = currentProjectFiles;
			}

			foreach (var projectFilePath in removedProjectFiles)
			{
				Logger.LogLine(LogVerbosity.Normal, "Solution file change removed project '" + projectFilePath + "'");
				EventRouter.Publish(new DteProjectRemovedEvent(projectFilePath));
			}

			// The added event is published only when there are new projects; removals are
			// published one event per project.
			if (newDteProjects.Length > 0)
			{
				Logger.LogLine(
					LogVerbosity.Normal,
					"Solution file change added projects: " + newProjectFiles.Select(p => p.ToString()).Delimit(", "));
				EventRouter.Publish(new DteProjectsAddedWithBuildXmlEvent(newDteProjects, _ideDescriptor, _buildEngineId));
			}
		}

		private void systemDisabled(SystemDisabledEvent e)
		{
			lock (_stateLock)
			{
				_isDisabled = true;
				// Raising the version makes pending timers and queued reconciliations return
				// without effect.
				_solutionReloadVersion++;
			}

			stopWatching();
		}

		private void stopWatching()
		{
			lock (_stateLock)
			{
				_solutionReloadTimer?.Stop();
				_solutionReloadTimer = null;
				_solutionReloadAttemptsRemaining = 0;
				disposeFileSystemWatcher();
				// With the set cleared, any later reconciliation would treat every listed project
				// as new.
				_projectFiles.Clear();
				_solutionFilePath = null;
			}
		}

		private void disposeFileSystemWatcher()
		{
			if (_fileSystemWatcher == null)
			{
				return;
			}

			// Raising is turned off before Dispose so no handler starts on a watcher that is being
			// torn down.
			_fileSystemWatcher.EnableRaisingEvents = false;
			_fileSystemWatcher.Dispose();
			_fileSystemWatcher = null;
		}

		private void logError(string message, Exception exception)
		{
			var fullMessage = message + ": " + exception;
			// Falls back to the logger when no IErrorHandler is registered.
			var errorHandler = ServiceLocator.TryGet<IErrorHandler>();

			if (errorHandler == null)
			{
				Logger.LogLine(LogVerbosity.Errors, fullMessage);
			}
			else
			{
				errorHandler.LogError(fullMessage, ErrorCategory.Other);
			}
		}
	}
}
