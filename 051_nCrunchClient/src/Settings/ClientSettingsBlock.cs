/*
 * Holds the layered setting values for a client (global, solution snapshot shared and user, and
 * per-component shared and user), loads them from settings files and saves them back, and resolves
 * a setting's effective value by falling through from the most specific layer to the least. Router
 * events drive most of it: opening a solution loads snapshot settings, added components load their
 * project files, file-system and external-change events reload one target, and closing a solution
 * drops component state. Writes through SetSettingValue and engine-mode switches go through
 * trackSettingChangesWithConsiderationToHandlers, which records values before the change, applies
 * it, tells other blocks to reload, then runs change handlers and publishes a change event for
 * each setting whose value differs. Engine modes from every scope share one list, and the current
 * mode's overrides win over all stored layers. One re-entrant lock guards the shared state, so
 * locked methods call each other freely.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineModes;
using nCrunch.Client.Settings.LegacySettingsHandling;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Model.Notifier;
using static nCrunch.Client.Model.TestSelectorExpressions.Nodes;
using nCrunch.Client.Settings.ChangeHandlers;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.Settings;

namespace nCrunch.Client.Settings
{
	public class ClientSettingsBlock : SettingsBlock, IClientSettingsBlock
	{
		/// <summary>
		/// A C# lock is re-entrant on the owning thread; many locked methods here call other locked
		/// methods (setComponentSettingValue into the change tracker, for example) and rely on
		/// that.
		/// </summary>
		private readonly object _lockHandle = new object();
		/// <summary>
		/// Raw stored values keyed by settings target; it is constructed read-only when the block
		/// runs in ReadOnly mode.
		/// </summary>
		private readonly SettingValueContainer _settingValues;
		/// <summary>
		/// Random per-instance id stamped on every ConfigurationChangedOnFileSystemEvent this block
		/// publishes, so configurationChangedOnFileSystem can ignore its own broadcasts.
		/// </summary>
		private string _id;
		/// <summary>
		/// Stays null when watching is disabled or the mode is not Normal, which is why every use
		/// goes through ?. or a null check.
		/// </summary>
		private SettingsFileWatcher _watcher;
		/// <summary>
		/// Remembered by LoadGlobalConfig so later reloads, saves and the watcher reset on solution
		/// close all use the same file.
		/// </summary>
		private FilePath _globalSettingsFile;
		/// <summary>
		/// Null until OpenSolution runs; snapshot file paths and relative project storage
		/// directories are derived from it.
		/// </summary>
		private FilePath _solutionFilePath;
		private ClientSettingsMode _mode;
		/// <summary>
		/// One combined list for all scopes (Global, SnapshotShared, SnapshotUser);
		/// setModesForScope swaps one scope's slice and setModes swaps the whole list.
		/// </summary>
		private List<EngineMode> _engineModes = new List<EngineMode>();

		/// <summary>
		/// Components whose settings files have been loaded; an entry means LoadComponentConfig has
		/// run, and it supplies the project path and target framework needed to locate that
		/// component's files. Cleared when the solution closes.
		/// </summary>
		private Dictionary<ComponentUniqueName, SettingsBlockProject> _projectsByUniqueName = new Dictionary<ComponentUniqueName, SettingsBlockProject>();

		private class SettingsBlockProject
		{
			public SettingsBlockProject(FilePath projectFilePath, string visibleTargetFramework)
			{
				ProjectFilePath = projectFilePath;
				VisibleTargetFramework = visibleTargetFramework;
			}

			public FilePath ProjectFilePath { get; private set; }
			public string VisibleTargetFramework { get; private set; }
		}

		public ClientSettingsBlock(ClientSettingsMode mode, bool disableFileWatching = false)
		{
			_id = Guid.NewGuid().ToString();
			_mode = mode;

			// This block also publishes EngineModeSwitchedInUIEvent itself
			// (ensureCurrentEngineModeIsAlignedWithSettings, setModes), so its own mode changes
			// arrive back here through the router.
			EventRouter.SubscribeTo<EngineModeSwitchedInUIEvent>(e => switchToMode(e.EngineModeId, e.NotifyUser, e.CompletionAction));
			EventRouter.SubscribeTo<DteSolutionOpenedEvent>(e => OpenSolution(e.SolutionFilePath));
			EventRouter.SubscribeTo<ComponentsAddedSimplifiedEvent>(componentsAdded);
			EventRouter.SubscribeTo<DteSolutionClosedEvent>(solutionClosed);

			EventRouter.SubscribeTo<ProjectConfigStoragePathChangedEvent>(projectConfigStoragePathChanged);

			EventRouter.SubscribeTo<ConfigurationChangedOnFileSystemEvent>(configurationChangedOnFileSystem);
			EventRouter.SubscribeTo<ConfigurationFileChangedExternallyEvent>(configurationChangedExternally);

			// In ReadOnly mode the container is built read-only.
			_settingValues = new SettingValueContainer(_mode == ClientSettingsMode.ReadOnly);

			// Files are watched only in Normal mode and only when the caller has not disabled
			// watching.
			if (!disableFileWatching && _mode == ClientSettingsMode.Normal)
				_watcher = new SettingsFileWatcher();
		}

		/// <summary>
		/// Loads settings for each newly added component; components already in
		/// _projectsByUniqueName are skipped by EnsureComponentConfigIsLoaded.
		/// </summary>
		private void componentsAdded(ComponentsAddedSimplifiedEvent e)
		{
			foreach (var component in e.Components)
			{
				EnsureComponentConfigIsLoaded(component.UniqueName, component.ProjectFilePath, component.VisibleTargetFramework);
			}
		}

		private void configurationChangedExternally(ConfigurationFileChangedExternallyEvent e)
		{
			lock (_lockHandle)
			{
				// For a component target, before/after values must be resolved through that
				// component's layers; any other target uses solution-wide resolution, signalled by
				// null.
				ComponentUniqueName? applicableComponent = null;
				if(e.FileSettingsTarget is ComponentSettingsTarget)
					applicableComponent = ((ComponentSettingsTarget)e.FileSettingsTarget).ApplicableComponent;

				// Only the settings stored for the changed target are compared, and handlers run
				// for those whose value differs after the reload; passing the target also tells
				// other blocks to reload it.
				trackSettingChangesWithConsiderationToHandlers(_settingValues.GetSettingsForTarget(e.FileSettingsTarget), applicableComponent, new SettingsTarget[] { e.FileSettingsTarget }, true, () => loadConfigurationFromSettingsTarget(e.FileSettingsTarget));
				loadConfigurationFromSettingsTarget(e.FileSettingsTarget);

				// Published after the reload so listeners see the file's new values.
				EventRouter.Publish(new ConfigurationReloadedEvent());
			}
		}

		private void configurationChangedOnFileSystem(ConfigurationChangedOnFileSystemEvent e)
		{
			// Events stamped with this block's id came from its own save, so memory already
			// matches the file. Unlike the external-change path, no change handlers run here.
			if (e.SentByBlockId == _id)
				return;

			foreach (var changedConfig in e.SettingsTargets)
				loadConfigurationFromSettingsTarget(changedConfig);
		}

		private void loadConfigurationFromSettingsTarget(SettingsTarget settingsTarget)
		{
			// Dispatch by target type; a target that is neither global nor snapshot is cast to
			// ComponentSettingsTarget, so any other subtype throws InvalidCastException.
			if (settingsTarget is GlobalSettingsTarget)
			{
				// If no global file has been remembered yet, LoadGlobalConfig falls back to the
				// default path.
				LoadGlobalConfig(_globalSettingsFile);
			}
			else if (settingsTarget is SnapshotSettingsTarget)
			{
				loadSnapshotSettings();
				// Reloading snapshot files can replace the snapshot-scoped engine modes, so the
				// current mode is re-selected and the new list is announced.
				ensureCurrentEngineModeIsAlignedWithSettings();
				engineModesUpdated();
			}
			else
			{
				var componentSettingsTarget = (ComponentSettingsTarget)settingsTarget;
				var projectDetails = _projectsByUniqueName.TryGet(componentSettingsTarget.ApplicableComponent);
				// A component that has not been loaded yet is skipped, because its project path
				// and target framework are unknown.
				if (projectDetails != null)
					LoadComponentConfig(componentSettingsTarget.ApplicableComponent, projectDetails.ProjectFilePath, projectDetails.VisibleTargetFramework);
			}
		}

		/// <summary>
		/// When the storage-directory setting changes, every loaded component's shared and user
		/// files are deleted from the old directory and rewritten from memory into the new one.
		/// </summary>
		private void projectConfigStoragePathChanged(ProjectConfigStoragePathChangedEvent e)
		{
			lock (_lockHandle)
			{
				foreach (var componentSettingsBlockPair in _projectsByUniqueName)
				{
					var settingsBlock = componentSettingsBlockPair.Value;
					var componentUniqueName = componentSettingsBlockPair.Key;

					// A null old value means the files sat beside the project file, matching the
					// fallback in getProjectSettingsFileStorageDirectory.
					var oldLocation = e.OldValue == null
						? settingsBlock.ProjectFilePath.Directory
						: getProjectSettingsFileStorageDirectoryUsingRelativeDir(settingsBlock.ProjectFilePath, e.OldValue);

					var oldFile = getSharedProjectSettingsFile(oldLocation, settingsBlock.ProjectFilePath, settingsBlock.VisibleTargetFramework);

					if (oldFile.Exists())
						oldFile.Delete(false);

					oldFile = getUserProjectSettingsFile(oldLocation, settingsBlock.ProjectFilePath, settingsBlock.VisibleTargetFramework);

					if (oldFile.Exists())
						oldFile.Delete(false);
	
	
					// getProjectSettingsFileStorageDirectory reads the setting's current value, so
					// that value must already be the new path when this handler runs.
					_settingValues.SaveSettings(new ComponentSettingsTarget(componentUniqueName, true),
						getSharedProjectSettingsFile(getProjectSettingsFileStorageDirectory(settingsBlock.ProjectFilePath), settingsBlock.ProjectFilePath, settingsBlock.VisibleTargetFramework), "ProjectConfiguration", null);

					_settingValues.SaveSettings(new ComponentSettingsTarget(componentUniqueName, false),
						getUserProjectSettingsFile(getProjectSettingsFileStorageDirectory(settingsBlock.ProjectFilePath), settingsBlock.ProjectFilePath, settingsBlock.VisibleTargetFramework), "ProjectConfiguration", null);
				}
			}
		}

		/// <summary>
		/// While _currentUpdate is set, settings flagged RequiresComponentReload queue their
		/// project path instead of reloading at once. _currentUpdate is a thread-static field, so
		/// the batch covers every block on the calling thread, and a second call replaces the first
		/// batch.
		/// </summary>
		public BulkSettingsUpdate PerformBulkUpdate()
		{
			return _currentUpdate = new BulkSettingsUpdate(this);
		}

		public void EndUpdate(BulkSettingsUpdate update)
		{
			// Runs one reload handler per queued entry, with null old and new values, then ends
			// the batch.
			foreach (var projectFile in update.ProjectFilesInNeedOfReload)
			{
				var handler = new ComponentReloadingChangeHandler();
				handler.OnSettingValueChanged(projectFile, null, null);
			}

			_currentUpdate = null;
		}
	
		/// <summary>
		/// Core write path. A null targets array suppresses the file-system broadcast (used when
		/// loading and switching modes), and executeChangeHandlers false skips handlers and reloads
		/// while still publishing SettingValueChangedEvent. The before and after values are both
		/// read through SettingsEngine, so the comparison reflects effective values, not just the
		/// stored layer that changed.
		/// </summary>
		private void trackSettingChangesWithConsiderationToHandlers(IEnumerable<ISetting> settings, ComponentUniqueName? applicableComponent, SettingsTarget[] targetsToNotifyOfSettingsFileChange, bool executeChangeHandlers, Action changeAction)
		{
			lock (_lockHandle)
			{
				IDictionary<ISetting, object> settingValuesBeforeChange;
				// With a component, values are read through that component's layers so a
				// component-level override is compared correctly.
				if (applicableComponent != null)
					settingValuesBeforeChange = settings.ToDictionary(s => s, s => ServiceLocator.Get<SettingsEngine>().GetSettingValue(s, applicableComponent.Value));
				else
					settingValuesBeforeChange = settings.ToDictionary(s => s, s => ServiceLocator.Get<SettingsEngine>().GetSettingValue(s));

				// Must run between the two readings; anything it changes shows up as a difference
				// below.
				changeAction();

				// Broadcast before handlers run, and only in Normal mode; the event carries _id so
				// this block skips its own message.
				if (targetsToNotifyOfSettingsFileChange != null && _mode == ClientSettingsMode.Normal)
				{
					EventRouter.Publish(new ConfigurationChangedOnFileSystemEvent(_id, targetsToNotifyOfSettingsFileChange));
				}

				foreach (var valuePair in settingValuesBeforeChange)
				{
					object newValue;
					var setting = valuePair.Key;
					if (applicableComponent == null)
						newValue = ServiceLocator.Get<SettingsEngine>().GetSettingValue(setting);
					else
						newValue = ServiceLocator.Get<SettingsEngine>().GetSettingValue(setting, applicableComponent.Value);

					if (settingValueHasChanged(valuePair.Value, newValue))
					{
						if (executeChangeHandlers)
						{
							// For solution-wide changes projectPath stays null and isProjectKnown
							// stays true, so handlers run with a null path. For a component
							// missing from the map, handlers and reloads are skipped but the
							// changed event is still published.
							FilePath projectPath = null;
							bool isProjectKnown = true;
							if(applicableComponent != null)
							{
								projectPath = _projectsByUniqueName.TryGet(applicableComponent.Value)?.ProjectFilePath;
								isProjectKnown = projectPath != null;
							}

							if (isProjectKnown)
							{
								if (setting.ChangeHandler != null)
								{
									Logger.LogLine("Setting " + setting.Id + " has changed from '" + valuePair.Value.ToStringWithNullTolerance() + "' to '" + newValue.ToStringWithNullTolerance() + "'.  Executing change handler: " + setting.ChangeHandler.GetType().FullName);
									setting.ChangeHandler.OnSettingValueChanged(projectPath, valuePair.Value, newValue);
								}

								// Kind is a flags value; a setting can be both handled and
								// reload-requiring, in which case both steps run.
								if (setting.Kind.HasFlag(SettingKind.RequiresComponentReload))
								{
									// Inside a bulk update the reload is deferred to EndUpdate;
									// for solution-wide settings the queued path is null.
									if(_currentUpdate != null)
										_currentUpdate.ProjectFilesInNeedOfReload.Add(projectPath);
									else
									{
										var reloader = new ComponentReloadingChangeHandler();
										reloader.OnSettingValueChanged(projectPath, null, null);	
									}
								}
							}
						}

						// Published for every changed setting, whether or not handlers were run.
						EventRouter.Publish(new SettingValueChangedEvent(setting.Id));
					}
				}
			}
		}

		public void RenameComponent(FilePath oldProjectFilePath, FilePath newProjectFilePath)
		{
			lock (_lockHandle)
			{
				// One pair of files exists per visible target framework for the same project path,
				// so each pair is moved to the matching name under the new project path.
				foreach (var targetFramework in _projectsByUniqueName.Values.Where(p => p.ProjectFilePath == oldProjectFilePath).Select(p => p.VisibleTargetFramework))
				{
					var sharedOldFile = getSharedProjectSettingsFile(getProjectSettingsFileStorageDirectory(oldProjectFilePath), oldProjectFilePath, targetFramework);
					if (sharedOldFile.Exists())
						sharedOldFile.MoveTo(getSharedProjectSettingsFile(getProjectSettingsFileStorageDirectory(newProjectFilePath), newProjectFilePath, targetFramework));

					var userOldFile = getUserProjectSettingsFile(getProjectSettingsFileStorageDirectory(oldProjectFilePath), oldProjectFilePath, targetFramework);
					if (userOldFile.Exists())
						userOldFile.MoveTo(getUserProjectSettingsFile(getProjectSettingsFileStorageDirectory(newProjectFilePath), newProjectFilePath, targetFramework));
				}
			}
		}

		/// <summary>
		/// Deep comparison, since Array.Equals is reference equality: two distinct arrays {1,2} and
		/// {1,2} report no change, {1} against {1,2} changes on length, and elements are compared
		/// recursively.
		/// </summary>
		private bool settingValueHasChanged(object existingSettingValue, object newSettingValue)
		{
			if (existingSettingValue is Array && newSettingValue is Array)
			{
				var existingArray = (Array)existingSettingValue;
				var newArray = (Array)newSettingValue;
				if (existingArray.Length != newArray.Length)
					return true;

				for (int i = 0; i < existingArray.Length; i++)
				{
					if (settingValueHasChanged(existingArray.GetValue(i), newArray.GetValue(i)))
						return true;
				}

				return false;
			}

			// Null-aware: null against 0 is a change, null against null is not; otherwise the
			// existing value's Equals decides.
			return (existingSettingValue == null) != (newSettingValue == null) || (existingSettingValue != null && !existingSettingValue.Equals(newSettingValue));
		}

		public void SetSettingValue(TargetedSetting targetedSetting, object value)
		{
			// Values typed as int are stored as uint when the setting declares uint, so 5 becomes
			// 5u and later Equals comparisons see the declared type; in the default unchecked
			// context -1 would become 4294967295.
			if (value != null && targetedSetting.Setting.ValueType == typeof(uint) && value is int)
				value = (uint)(int)value;

			// A target of any other type is ignored without error.
			if (targetedSetting.Target is ComponentSettingsTarget)
				setComponentSettingValue(targetedSetting, value);
			else if (targetedSetting.Target is SnapshotSettingsTarget)
				setSnapshotSettingValue(targetedSetting, value);
			else if (targetedSetting.Target is GlobalSettingsTarget)
				setGlobalSettingValue(targetedSetting, value);
		}

		private void setComponentSettingValue(TargetedSetting targetedSetting, object value)
		{
			lock (_lockHandle)
			{
				var settingTarget = (ComponentSettingsTarget)targetedSetting.Target;
				var project = _projectsByUniqueName.TryGet(settingTarget.ApplicableComponent);
				// In Normal mode an unloaded component is an error. In other modes the value is
				// still set in memory but not saved, since no file path can be derived.
				if (project == null && _mode == ClientSettingsMode.Normal)
					throw new Exception("Project " + settingTarget.ApplicableComponent.ToString() + " has not been loaded into the settings engine");

				trackSettingChangesWithConsiderationToHandlers(new ISetting[] { targetedSetting.Setting }, settingTarget.ApplicableComponent, new SettingsTarget[] { targetedSetting.Target }, true,
					() =>
						{
							_settingValues.SetValue(targetedSetting, value);
							// The target's IsShared flag chooses between the shared file and the
							// per-user file.
							if (project != null)
								_settingValues.SaveSettings(settingTarget, settingTarget.IsShared ? getSharedProjectSettingsFile(getProjectSettingsFileStorageDirectory(project.ProjectFilePath), project.ProjectFilePath, project.VisibleTargetFramework) : getUserProjectSettingsFile(getProjectSettingsFileStorageDirectory(project.ProjectFilePath), project.ProjectFilePath, project.VisibleTargetFramework), settingTarget.GetSettingsRootElementName(), null);
						});
			}
		}

		private FilePath getSharedProjectSettingsFile(DirectoryPath settingsFileStorageDir, FilePath projectFilePath, string targetFramework)
		{
			// Only the file name is kept and placed in the storage directory. A framework such as
			// "net6.0" adds "net6.0." ahead of the v3 suffix, which keeps files for multi-targeted
			// builds of one project apart; a null or empty framework adds nothing.
			return settingsFileStorageDir.GetFile(projectFilePath.ChangeExtension((targetFramework.IsEmptyOrNull() ? "" : targetFramework + ".")  + "v3.ncrunchproject").GetFileName());
		}

		private FilePath getUserProjectSettingsFile(DirectoryPath settingsFileStorageDir, FilePath projectFilePath, string targetFramework)
		{
			// Same naming as the shared file with ".user" appended.
			return settingsFileStorageDir.GetFile(projectFilePath.ChangeExtension((targetFramework.IsEmptyOrNull() ? "" : targetFramework + ".") + "v3.ncrunchproject.user").GetFileName());
		}

		private DirectoryPath getProjectSettingsFileStorageDirectory(FilePath projectFilePath)
		{
			var clientSettings = ServiceLocator.Get<ClientSettings>();
			string relativeDir = clientSettings.ProjectConfigStoragePathRelativeToSolutionDir.Get<string>();
			// No configured relative directory means the files live beside the project file.
			if (relativeDir == null)
				return projectFilePath.Directory;
			else
				return getProjectSettingsFileStorageDirectoryUsingRelativeDir(projectFilePath, relativeDir);
		}

		private DirectoryPath getProjectSettingsFileStorageDirectoryUsingRelativeDir(FilePath projectFilePath, string relativeDir)
		{
			try
			{
				// The path may be absolute or relative to the solution directory. Any failure,
				// including a null _solutionFilePath before a solution is open, falls back to the
				// project's own directory.
				return DirectoryPath.FromAbsoluteOrRelativePath(relativeDir, _solutionFilePath.Directory);
			}
			catch
			{
				return projectFilePath.Directory;
			}
		}

		private void setSnapshotSettingValue(TargetedSetting targetedSetting, object value)
		{
			// Snapshot values are solution-wide, so no component is passed and before/after values
			// use the solution chain.
			trackSettingChangesWithConsiderationToHandlers(new ISetting[] { targetedSetting.Setting }, null, new SettingsTarget[] { targetedSetting.Target }, true, () =>
			{
				_settingValues.SetValue(targetedSetting, value);
				saveSnapshotSettings(((SnapshotSettingsTarget)targetedSetting.Target).IsShared);
			});
		}

        private void saveSnapshotSettings(bool isShared)
        {
            lock (_lockHandle)
            {
                var target = new SnapshotSettingsTarget(isShared);
                // Engine modes of the matching snapshot scope are written into the same file as
                // the values, so modes and values persist together.
                _settingValues.SaveSettings(target, target.IsShared ? getSharedSnapshotSettingsFile() : getUserSnapshotSettingsFile(), "SolutionConfiguration",
                    _engineModes.Where(e => e.Id.Scope == (isShared ? EngineModeScope.SnapshotShared : EngineModeScope.SnapshotUser)).ToArray());
            }
        }

		private FilePath getSharedSnapshotSettingsFile()
		{
			// Snapshot file names are derived from the solution path, so this requires an open
			// solution.
			return _solutionFilePath.ChangeExtension("v3.ncrunchsolution");
		}

		private FilePath getUserSnapshotSettingsFile()
		{
			return _solutionFilePath.ChangeExtension("v3.ncrunchsolution.user");
		}

		private void setGlobalSettingValue(TargetedSetting targetedSetting, object value)
		{
			// Same tracked write as the snapshot path, persisted to the remembered global file.
			trackSettingChangesWithConsiderationToHandlers(new ISetting[] { targetedSetting.Setting }, null, new SettingsTarget[] { targetedSetting.Target }, true, () =>
			{
				_settingValues.SetValue(targetedSetting, value);
				saveGlobalSettings();
			});
		}

		private void saveGlobalSettings()
		{
			lock (_lockHandle)
			{
				// Only Global-scope modes are written to the global file.
				_settingValues.SaveSettings(new GlobalSettingsTarget(), _globalSettingsFile, "GlobalConfiguration", _engineModes.Where(e => e.Id.Scope == EngineModeScope.Global).ToArray());
			}
		}

		/// <summary>
		/// Clears all stored global values, resets the whole mode list to the built-in defaults
		/// (which also re-selects a mode through setModes), then applies the overrides in memory
		/// only: nothing is saved, no handlers run and no SettingValueChangedEvent is published.
		/// </summary>
		public void RevertGlobalSettings(Dictionary<ISetting, object> globalSettingsToOverride)
		{
			lock (_lockHandle)
			{
				_settingValues.ClearSettingValues(new GlobalSettingsTarget());
				setModes(getDefaultEngineModes());

				var globalSettingsTarget = new GlobalSettingsTarget();

				foreach (var globalSetting in globalSettingsToOverride)
					_settingValues.SetValue(new TargetedSetting(globalSetting.Key, globalSettingsTarget), globalSetting.Value);
			}
		}

		public void LoadGlobalConfig(FilePath globalConfigFilePath = null)
		{
			lock (_lockHandle)
			{
				if(globalConfigFilePath == null)
					globalConfigFilePath = GetDefaultGlobalConfigFilePath();

				_globalSettingsFile = globalConfigFilePath;

				// A null result means the file could not be loaded; the legacy global file in the
				// same directory is then imported and the built-in modes are installed.
				var modes = _settingValues.TryLoadSettingsReturningEngineModes(new GlobalSettingsTarget(), globalConfigFilePath, EngineModeScope.Global);
				if(modes != null)
					setModesForScope(modes, EngineModeScope.Global);
				else
				{
					var legacyGlobalConfigImporter = new LegacyV2ClientSettingsImporter();
					legacyGlobalConfigImporter.TryImportSettings(globalConfigFilePath.Directory.GetFile("globalconfig.crunch.xml"));
					_settingValues.ApplySettingValues(legacyGlobalConfigImporter.Settings, new GlobalSettingsTarget());

					setModesForScope(getDefaultEngineModes(), EngineModeScope.Global);
				}

				// Loading can change the Global-scope modes, so the current mode is re-selected
				// and the updated list announced.
				ensureCurrentEngineModeIsAlignedWithSettings();
				engineModesUpdated();
			}

			// Registered outside the lock, and registered even when the file did not exist, so a
			// file created later is still picked up.
			_watcher?.AddFileToWatch(globalConfigFilePath, new GlobalSettingsTarget());
		}

		public static FilePath GetDefaultGlobalConfigFilePath()
		{
			// Resolves under the per-user roaming ApplicationData folder.
			return DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.ApplicationData).GetDirectory("NCrunch").GetFile("globalconfig.crunch.v3.xml");
		}

		public void EnsureComponentConfigIsLoaded(ComponentUniqueName uniqueName, FilePath projFilePath, string visibleTargetFramework)
		{
			lock (_lockHandle)
			{
				// Already-loaded components are left alone; LoadComponentConfig forces a reload.
				if (_projectsByUniqueName.ContainsKey(uniqueName))
					return;

				LoadComponentConfig(uniqueName, projFilePath, visibleTargetFramework);
			}
		}

		public void LoadComponentConfig(ComponentUniqueName uniqueName, FilePath projFilePath, string visibleTargetFramework)
		{
			lock (_lockHandle)
			{
				// The entry is stored before loading so later reloads and saves can find the path
				// and framework.
				_projectsByUniqueName[uniqueName] = new SettingsBlockProject(projFilePath, visibleTargetFramework);

				var slnProjectSettingsTarget = new ComponentSettingsTarget(uniqueName, true);
				var projSettingsFile = getSharedProjectSettingsFile(getProjectSettingsFileStorageDirectory(projFilePath), projFilePath, visibleTargetFramework);
				// Engine modes returned from component files are discarded. When the shared file
				// cannot be loaded, settings are imported from the legacy format using the project
				// file itself.
				if (_settingValues.TryLoadSettingsReturningEngineModes(slnProjectSettingsTarget, projSettingsFile, EngineModeScope.SnapshotShared) == null)
				{
					var legacyProjectImporter = new LegacyV2ComponentSettingsImporter();
					legacyProjectImporter.TryImportSettings(projFilePath);
					_settingValues.ApplySettingValues(legacyProjectImporter.Settings, slnProjectSettingsTarget);
				}

				var userProjectSettingsTarget = new ComponentSettingsTarget(uniqueName, false);
				var userProjSettingsFile = getUserProjectSettingsFile(getProjectSettingsFileStorageDirectory(projFilePath), projFilePath, visibleTargetFramework);
				// The user file has no legacy fallback; if it is missing, the user layer stays
				// empty.
				_settingValues.TryLoadSettingsReturningEngineModes(userProjectSettingsTarget, userProjSettingsFile, EngineModeScope.SnapshotUser);
				_watcher?.AddFileToWatch(projSettingsFile, slnProjectSettingsTarget);
				_watcher?.AddFileToWatch(userProjSettingsFile, userProjectSettingsTarget);
			}
		}

		private void loadSnapshotSettings()
		{
			lock (_lockHandle)
			{
				// Without an open solution there are no snapshot file paths, so nothing is loaded.
				if (_solutionFilePath == null)
					return;

				var sharedSnapshotTarget = new SnapshotSettingsTarget(true);
				var engineModes = _settingValues.TryLoadSettingsReturningEngineModes(sharedSnapshotTarget, getSharedSnapshotSettingsFile(), EngineModeScope.SnapshotShared);
				if (engineModes == null)
				{
					var legacySnapshotImporter = new LegacyV2SnapshotSettingsImporter();
					legacySnapshotImporter.TryImportSettings(_solutionFilePath);
					_settingValues.ApplySettingValues(legacySnapshotImporter.Settings, sharedSnapshotTarget);
					// The legacy importer supplies engine modes as well as values when the shared
					// file is absent.
					engineModes = legacySnapshotImporter.EngineModes;
				}

				var userEngineModes = _settingValues.TryLoadSettingsReturningEngineModes(new SnapshotSettingsTarget(false), getUserSnapshotSettingsFile(), EngineModeScope.SnapshotUser);

				// A null result leaves the existing modes for that scope in place rather than
				// clearing them.
				if (engineModes != null)
					setModesForScope(engineModes, EngineModeScope.SnapshotShared);

				if (userEngineModes != null)
					setModesForScope(userEngineModes, EngineModeScope.SnapshotUser);
				
                _watcher?.AddFileToWatch(getSharedSnapshotSettingsFile(), new SnapshotSettingsTarget(true));
				_watcher?.AddFileToWatch(getUserSnapshotSettingsFile(), new SnapshotSettingsTarget(false));
			}
		}

		/// <summary>
		/// Selection is requested by publishing an event rather than setting CurrentMode directly,
		/// so it goes through switchToMode and its change tracking. With no stored mode id the
		/// first mode in the list is chosen, or none when the list is empty.
		/// </summary>
		private void ensureCurrentEngineModeIsAlignedWithSettings()
		{
			var clientSettings = ServiceLocator.Get<ClientSettings>();

			var currentEngineModeId = clientSettings.CurrentEngineMode.Get<string>();
			if (currentEngineModeId == null)
			{
				if (_engineModes.Count == 0)
					EventRouter.Publish(new EngineModeSwitchedInUIEvent(null, false, null));
				else
					EventRouter.Publish(new EngineModeSwitchedInUIEvent(_engineModes[0].Id, false, null));
			}
			else
				EventRouter.Publish(new EngineModeSwitchedInUIEvent(EngineModeId.FromString(currentEngineModeId), false, null));
		}

		public SettingsTarget GetSettingValueSource(ISetting setting)
		{
			lock (_lockHandle)
			{
				// An override in the current mode outranks every stored layer, matching
				// GetSettingValue.
				if (CurrentMode != null && CurrentMode.OverriddenSettingValuesBySettingId.ContainsKey(setting.Id))
					return new EngineModeSettingsTarget();

				// Lookup order is user snapshot, shared snapshot, then global; null means no layer
				// holds a value.
				return tryGetSettingValueSource(new TargetedSetting(setting, new SnapshotSettingsTarget(false))) ??
					   tryGetSettingValueSource(new TargetedSetting(setting, new SnapshotSettingsTarget(true))) ??
					   tryGetSettingValueSource(new TargetedSetting(setting, new GlobalSettingsTarget()));
			}
		}

		public SettingsTarget GetSettingValueSource(ISetting setting, ComponentUniqueName applicableComponent)
		{
			lock (_lockHandle)
			{
				// Component user, then component shared, then the solution-wide chain including
				// the engine-mode check.
				return tryGetSettingValueSource(new TargetedSetting(setting, new ComponentSettingsTarget(applicableComponent, false))) ??
					   tryGetSettingValueSource(new TargetedSetting(setting, new ComponentSettingsTarget(applicableComponent, true))) ??
					   GetSettingValueSource(setting);
			}
		}

		private SettingsTarget tryGetSettingValueSource(TargetedSetting targetedSetting)
		{
			lock (_lockHandle)
			{
				// A stored null counts as unset, so the caller falls through to the next layer.
				if (_settingValues.GetValue(targetedSetting) != null)
					return targetedSetting.Target;

				return null;
			}
		}

		/// <summary>
		/// considerEngineModes false reads only the stored layers, which
		/// isCurrentEngineModeBySetting needs to see the persisted mode id. For example, the
		/// built-in manual mode overrides TestsToExecuteAutomatically, so that override is returned
		/// even if the user snapshot holds a different value.
		/// </summary>
		public override object GetSettingValue(ISetting setting, bool considerEngineModes = true)
		{
			lock (_lockHandle)
			{
				if (setting == null)
					throw new ArgumentNullException(nameof(setting));

				if (considerEngineModes && CurrentMode != null)
				{
					var overridenValueForSetting = CurrentMode.OverriddenSettingValuesBySettingId.TryGet(setting.Id);
					// An override stored as null is treated as absent.
					if (overridenValueForSetting != null)
						return overridenValueForSetting;
				}

				return _settingValues.GetValue(new TargetedSetting(setting, new SnapshotSettingsTarget(false))) ??
					   _settingValues.GetValue(new TargetedSetting(setting, new SnapshotSettingsTarget(true))) ??
					   _settingValues.GetValue(new TargetedSetting(setting, new GlobalSettingsTarget()));
			}
		}

		public override object GetSettingValue(ISetting setting, ComponentUniqueName applicableComponent)
		{
			lock (_lockHandle)
			{
				// Component values are checked before falling back to GetSettingValue, so a
				// component-level value takes precedence over an engine-mode override for that
				// component.
				return _settingValues.GetValue(new TargetedSetting(setting, new ComponentSettingsTarget(applicableComponent, false))) ??
					   _settingValues.GetValue(new TargetedSetting(setting, new ComponentSettingsTarget(applicableComponent, true))) ??
					   GetSettingValue(setting);
			}
		}

		public object GetSelectedSettingValue(TargetedSetting targetedSetting)
		{
			lock (_lockHandle)
			{
				// Raw value for exactly one target, with no fallback and no engine mode.
				return _settingValues.GetValue(targetedSetting);
			}
		}

		/// <summary>
		/// Builds the four built-in Global-scope modes anew on each call; their names double as
		/// keys into the color table. The first overrides only the color, leaving test selection to
		/// the stored layers, and its position matters because setModes activates the first mode
		/// when the previous one is gone.
		/// </summary>
		private EngineMode[] getDefaultEngineModes()
		{
			var backgroundModeOn = new EngineMode(new EngineModeId("Run all tests automatically", EngineModeScope.Global));
			backgroundModeOn.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().EngineModeColor.Id] = DefaultEngineModes.ColorsPerEngineMode["Run all tests automatically"];

			var backgroundModeOff = new EngineMode(new EngineModeId("Run all tests manually", EngineModeScope.Global));
			backgroundModeOff.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().TestsToExecuteAutomatically.Id] = new False();
			backgroundModeOff.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().EngineModeColor.Id] = DefaultEngineModes.ColorsPerEngineMode["Run all tests manually"];

			var targetTestSetModeOn = new EngineMode(new EngineModeId("Run impacted tests automatically, others manually", EngineModeScope.Global));
			targetTestSetModeOn.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().TestsToExecuteAutomatically.Id] = new IsImpacted();
			targetTestSetModeOn.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().AlignOutOfDateStatusWithImpactStatus.Id] = true;
			targetTestSetModeOn.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().EngineModeColor.Id] = DefaultEngineModes.ColorsPerEngineMode["Run impacted tests automatically, others manually"];

			var pinnedTestModeOn = new EngineMode(new EngineModeId("Run pinned tests automatically, others manually", EngineModeScope.Global));
			pinnedTestModeOn.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().TestsToExecuteAutomatically.Id] = new IsPinned();
			pinnedTestModeOn.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().AutoPinNewTests.Id] = true;
			pinnedTestModeOn.OverriddenSettingValuesBySettingId[ServiceLocator.Get<ClientSettings>().EngineModeColor.Id] = DefaultEngineModes.ColorsPerEngineMode["Run pinned tests automatically, others manually"];

			return new[] { backgroundModeOn, backgroundModeOff, targetTestSetModeOn, pinnedTestModeOn };
		}

		public void OpenSolution(FilePath solutionFilePath)
		{
			lock (_lockHandle)
			{
				_solutionFilePath = solutionFilePath;
				// Clearing the mode first means the mode chosen by
				// ensureCurrentEngineModeIsAlignedWithSettings differs from CurrentMode, so its
				// overrides are applied afresh.
				CurrentMode = null;

				Logger.LogLine("Loading snapshot settings for " + solutionFilePath);
				var snapshotSettings = ServiceLocator.Get<SettingsEngine>().GetSettingsOfKind(SettingKind.Snapshot);

				// Handlers are off and nothing is broadcast since this is a load, but
				// SettingValueChangedEvent still fires for each snapshot-kind setting whose value
				// differs after loading.
				trackSettingChangesWithConsiderationToHandlers(snapshotSettings, null, null, false, loadSnapshotSettings);

				ensureCurrentEngineModeIsAlignedWithSettings();
				engineModesUpdated();

				EventRouter.Publish(new ClientSnapshotSettingsLoadedEvent(solutionFilePath));
			}
		}

		private void solutionClosed(DteSolutionClosedEvent e)
		{
			lock (_lockHandle)
			{
				// Only component state is dropped; snapshot values, engine modes and
				// _solutionFilePath stay as they were.
				_settingValues.ClearSettingValues<ComponentSettingsTarget>();

				_projectsByUniqueName.Clear();

				if (_watcher != null)
				{
					// Component and snapshot files stop being watched; only the global file is
					// watched again.
					_watcher.Reset();
					_watcher.AddFileToWatch(_globalSettingsFile, new GlobalSettingsTarget());
				}
			}
		}

		public EngineMode FindEngineMode(EngineModeId? engineModeId)
		{
			lock (_lockHandle)
			{
				// Tries an exact id match first, then falls back to a name-only match, so a stored
				// id whose scope differs still finds a mode of the same name. The first match in
				// list order wins.
				EngineMode result = _engineModes.FirstOrDefault(m => m.Id.Equals(engineModeId));
				if (result == null)
					result = _engineModes.FirstOrDefault(m => m.Id.Name.Equals(engineModeId?.Name));

				return result;
			}
		}

		private void switchToMode(EngineModeId? engineModeId, bool notifyUser, Action completionAction)
		{
			EngineMode newMode;

			lock (_lockHandle)
			{
				newMode = FindEngineMode(engineModeId);
				if (newMode != CurrentMode)
				{
					var settingChanges = new HashSet<ISetting>();
					// Both the old and the new mode's overridden settings are tracked, since
					// leaving or entering an override can change the effective value; ids that no
					// longer resolve are dropped.
					if (CurrentMode != null)
						settingChanges.AddRange(CurrentMode.OverriddenSettingValuesBySettingId.Keys.Select(id => ServiceLocator.Get<SettingsEngine>().TryResolveSetting(id)).WhereNotNull());

					if (newMode != null)
						settingChanges.AddRange(newMode.OverriddenSettingValuesBySettingId.Keys.Select(id => ServiceLocator.Get<SettingsEngine>().TryResolveSetting(id)).WhereNotNull());

                    // The chosen mode id is persisted to the user snapshot only when a solution is
                    // open and the stored id differs. That write runs through its own tracked
                    // SetSettingValue call.
                    if (_solutionFilePath != null && !isCurrentEngineModeBySetting(newMode?.Id))
                        SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().CurrentEngineMode, new SnapshotSettingsTarget(false)), newMode?.Id.ToString());

					// Swapping CurrentMode inside the tracker makes handlers fire for each
					// overridden setting whose effective value changes.
					trackSettingChangesWithConsiderationToHandlers(settingChanges, null, null, true, () =>
					{
						CurrentMode = newMode;
					});
					
					if (notifyUser)
						EventRouter.Publish(new StandardNotificationEvent("Switching engine mode to: " + (engineModeId?.Name ?? "(Default)")));
				}
			}

			// Runs outside the lock, and runs even when the mode did not change.
			if (completionAction != null)
				completionAction();
		}

	    private bool isCurrentEngineModeBySetting(EngineModeId? engineMode)
	    {
		    var currentModeSetting = (string)GetSettingValue(ServiceLocator.Get<ClientSettings>().CurrentEngineMode, false);

		    // Null-aware comparison: both null counts as equal, and only one null counts as
		    // different.
		    if (currentModeSetting == null && engineMode == null)
		        return true;

		    if (currentModeSetting == null)
		        return false;

		    if (engineMode == null)
		        return false;

		    return EngineModeId.FromString(currentModeSetting).Equals(engineMode.Value);
	    }

	    public EngineMode[] EngineModes
		{
			get
			{
				lock (_lockHandle)
				{
					// Returns a copy of the list so callers cannot reorder it, but the EngineMode
					// objects are the live ones, unlike engineModesUpdated which clones them.
					return _engineModes.ToArray();
				}
			}
		}

		/// <summary>
		/// Null means no mode is active, so lookups go straight to the stored layers.
		/// </summary>
		public EngineMode CurrentMode { get; private set; }
	    /// <summary>
	    /// Static and thread-static, so it is shared by every block on one thread and starts null
	    /// on each thread.
	    /// </summary>
	    [ThreadStatic]
	    private static BulkSettingsUpdate _currentUpdate;

	    public void SetEngineModes(IEnumerable<EngineMode> modes)
		{
			lock (_lockHandle)
			{
				// setModes replaces all scopes at once; each save below writes only the modes
				// whose scope matches its file.
				setModes(modes);

				if (_solutionFilePath != null)
				{
					saveSnapshotSettings(true);
					saveSnapshotSettings(false);
				}

				saveGlobalSettings();
				if (_mode == ClientSettingsMode.Normal)
					EventRouter.Publish(new ConfigurationChangedOnFileSystemEvent(_id, new SnapshotSettingsTarget(false), new GlobalSettingsTarget()));
			}
		}

		private void setModes(IEnumerable<EngineMode> modes)
        {
            lock (_lockHandle)
			{
				// The previous mode is kept if the new list contains its id; otherwise the first
				// mode is chosen, or none for an empty list.
				var previousEngineModeId = CurrentMode?.Id;
				_engineModes = modes.ToList();

				var modeToActivate = _engineModes.FirstOrDefault();

				foreach (var mode in _engineModes)
				{
					if (mode.Id.Equals(previousEngineModeId))
					{
						modeToActivate = mode;
						break;
					}
				}

				EventRouter.Publish(new EngineModeSwitchedInUIEvent(modeToActivate?.Id, false, null));

				engineModesUpdated();
			}
		}

		private void setModesForScope(IEnumerable<EngineMode> modes, EngineModeScope scope)
		{
			lock (_lockHandle)
			{
				if (modes == null)
					modes = new EngineMode[0];

				// Replaces only the given scope's modes and appends them at the end, so load order
				// decides which mode comes first. A null list clears that scope, and no event is
				// published.
				_engineModes = _engineModes.Where(e => !(e.Id.Scope == scope)).Concat(modes).ToList();
			}
		}

		private void engineModesUpdated()
		{
			// Clones are sent so subscribers cannot alter the live modes; CurrentMode itself is
			// passed as it is.
			EventRouter.Publish(new EngineModesChangedEvent(_engineModes.Select(e => e.Clone()).ToArray(), CurrentMode));
		}

		public bool IsDefaultEngineModeSelected()
		{
			lock (_lockHandle)
			{
				// No active mode counts as default, as does any mode whose id equals one of the
				// built-in ids.
				return CurrentMode == null || getDefaultEngineModes().Any(defaultEngineMode => defaultEngineMode.Id.Equals(CurrentMode.Id));
			}
		}

		public override bool IsSimpleModeAllowed()
		{
			lock (_lockHandle)
			{
				// Decided entirely by the stored values.
				return _settingValues.IsSimpleModeAllowed();
			}
		}
	}	
}
