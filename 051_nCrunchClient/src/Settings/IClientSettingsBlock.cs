/*
 * Declares the contract for client settings. It covers the engine modes and the current mode,
 * setting values written and read per target, component or engine mode, loading of global and
 * per-component configuration, reverting global settings, and following the open solution and
 * renamed projects.
 */
using nCrunch.Common;
using nCrunch.Common.Settings;
using nCrunch.Common.IO;
using nCrunch.Core.Settings;
using nCrunch.Client.EngineModes;
using System.Collections.Generic;

namespace nCrunch.Client.Settings
{
	public interface IClientSettingsBlock
	{
		EngineMode[] EngineModes { get; }

		EngineMode FindEngineMode(EngineModeId? engineModeId);

		EngineMode CurrentMode { get; }

		void SetEngineModes(IEnumerable<EngineMode> modes);

		void SetSettingValue(TargetedSetting targetedSetting, object value);

		/// <summary>
		/// Returns the update object that EndUpdate takes back, so the two calls come in pairs
		/// around a batch of changes.
		/// </summary>
		BulkSettingsUpdate PerformBulkUpdate();

		void EndUpdate(BulkSettingsUpdate update);

		object GetSelectedSettingValue(TargetedSetting targetedSetting);

		object GetSettingValue(ISetting setting, ComponentUniqueName applicableComponent);

		/// <summary>
		/// This overload takes no component; considerEngineModes is true when omitted, so engine
		/// modes are taken into account unless a caller passes false.
		/// </summary>
		object GetSettingValue(ISetting setting, bool considerEngineModes = true);

		/// <summary>
		/// Reports which target a setting's value comes from; the next overload does the same for a
		/// given component.
		/// </summary>
		SettingsTarget GetSettingValueSource(ISetting setting);

		SettingsTarget GetSettingValueSource(ISetting setting, ComponentUniqueName applicableComponent);

		bool IsDefaultEngineModeSelected();

		void LoadGlobalConfig(FilePath globalConfigFilePath = null);

		void LoadComponentConfig(ComponentUniqueName uniqueName, FilePath projFilePath, string targetFramework);

		void EnsureComponentConfigIsLoaded(ComponentUniqueName uniqueName, FilePath projFilePath, string targetFramework);

		void RevertGlobalSettings(Dictionary<ISetting, object> globalSettingsToOverride);

		void OpenSolution(FilePath solutionFilePath);

		void RenameComponent(FilePath oldProjectFilePath, FilePath newProjectFilePath);

	}
}
