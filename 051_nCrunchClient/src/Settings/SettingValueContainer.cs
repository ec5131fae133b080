/*
 * Holds setting values keyed by a setting paired with the target it applies to, and moves one
 * target's share of them to and from a settings file through PersistentClientSettings. Callers
 * fill the map with SetValue or ApplySettingValues and read it with GetValue and
 * GetSettingsForTarget. SaveSettings and TryLoadSettingsReturningEngineModes persist the map one
 * target at a time. The read-only flag blocks only saving; every in-memory change still takes
 * effect.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineModes;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;

namespace nCrunch.Client.Settings
{
    public class SettingValueContainer
    {
        /// <summary>
        /// When true, SaveSettings returns without writing; loading and editing are unaffected.
        /// </summary>
        private bool _readOnly;

        protected IDictionary<TargetedSetting, object> _settingValues = new Dictionary<TargetedSetting, object>();

        public SettingValueContainer(bool readOnly)
        {
            _readOnly = readOnly;
        }

        public ISetting[] GetSettingsForTarget(SettingsTarget settingsTarget)
        {
            // Only settings that currently hold a value for the target are returned, and Distinct
            // drops repeats of the same setting.
            return _settingValues.Keys
                .Where(s => s.Target == settingsTarget)
                .Select(v => v.Setting)
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Returns true for an empty container. Otherwise every entry must target its setting's
        /// primary kind. Any setting with a description must also sit on a shared component or
        /// snapshot target; targets of other types pass that second check.
        /// </summary>
        public bool IsSimpleModeAllowed()
        {
            foreach (var targetedSetting in _settingValues.Keys)
            {
                if (targetedSetting.Target.Kind != targetedSetting.Setting.PrimaryKind)
                    return false;

                if (targetedSetting.Setting.Description != null)
                {
                    if (targetedSetting.Target is ComponentSettingsTarget && !(((ComponentSettingsTarget) targetedSetting.Target).IsShared))
                        return false;
                    if (targetedSetting.Target is SnapshotSettingsTarget && !(((SnapshotSettingsTarget)targetedSetting.Target).IsShared))
                        return false;
                }
            }
            
            return true;
        }

        public void SetValue(TargetedSetting targetedSetting, object value)
        {
            // A null value removes the entry rather than storing null, so the setting drops out of
            // GetSettingsForTarget and SaveSettings.
            if (value == null)
            {
                _settingValues.Remove(targetedSetting);
                return;
            }

            _settingValues[targetedSetting] = value;
        }

        public void ClearSettingValues(SettingsTarget settingsTarget)
        {
            // The keys are copied with ToArray first, because removing from a dictionary while
            // enumerating its live key collection throws.
            foreach (var key in _settingValues.Keys.ToArray())
                if (key.Target.Equals(settingsTarget))
                    _settingValues.Remove(key);
        }

        public void ClearSettingValues<TSettingsTargetType>() where TSettingsTargetType : SettingsTarget
        {
            // Matches by runtime type, so targets whose type derives from TSettingsTargetType are
            // cleared too.
            foreach (var key in _settingValues.Keys.ToArray())
                if (key.Target is TSettingsTargetType)
                    _settingValues.Remove(key);
        }

        public void ApplySettingValues(IDictionary<ISetting, object> settingValuesToApply, SettingsTarget settingsTarget)
        {
            // Values for other settings are kept and matching ones are overwritten. Values are
            // stored as given, so a null here stays as an entry, unlike in SetValue.
            foreach (var settingValue in settingValuesToApply)
                _settingValues[new TargetedSetting(settingValue.Key, settingsTarget)] = settingValue.Value;
        }

        public object GetValue(TargetedSetting targetedSetting)
        {
            return _settingValues.TryGet(targetedSetting);
        }

        public void SaveSettings(SettingsTarget settingsTarget, FilePath settingsFilePath, string rootElementName, EngineMode[] applicableEngineModes)
        {
            if (_readOnly)
                return;

            var settings = new PersistentClientSettings
                               {
                                   Settings = _settingValues.Where(s => s.Key.Target.Equals(settingsTarget)).ToDictionary(p => p.Key.Setting, p => p.Value),
                                   EngineModes = applicableEngineModes
                               };

            settings.SaveTo(settingsFilePath, rootElementName);
        }

        public IList<EngineMode> TryLoadSettingsReturningEngineModes(SettingsTarget settingsTarget, FilePath settingsFilePath, EngineModeScope engineModeScope)
        {
            var xmlValues = new List<ISetting>();
            var xmlLoadedTargets = new List<SettingsTarget>();
            // Existing entries for the target are removed before the file is read. When loading
            // then fails, the target is left with no values and null is returned.
            foreach (var setting in _settingValues.ToArray())
            {
                if (setting.Key.Target.Equals(settingsTarget))
                {
                    _settingValues.Remove(setting.Key);

                    xmlValues.Add(setting.Key.Setting);

                    var componentSettingsTarget = setting.Key.Target as ComponentSettingsTarget;
                    if (componentSettingsTarget != null)
                        _ = componentSettingsTarget.ApplicableComponent;

                    if (!xmlLoadedTargets.Contains(setting.Key.Target))
                        xmlLoadedTargets.Add(setting.Key.Target);
                }
            }

            var settings = new PersistentClientSettings();
            // The target's kind and the engine-mode scope go to the loader; a false result comes
            // back as null rather than an empty list.
            if (!settings.TryLoadFrom(settingsFilePath, settingsTarget.Kind, engineModeScope))
                return null;

            // Every loaded value is attached to the given target, and entries for other targets
            // are left as they are.
            foreach (var setting in settings.Settings)
                _settingValues[new TargetedSetting(setting.Key, settingsTarget)] = setting.Value;

            return settings.EngineModes;
        }

    }
}
