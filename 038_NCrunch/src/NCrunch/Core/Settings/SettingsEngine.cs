/*
 * Keeps a registry of settings by case-insensitive id and an ordered list of settings blocks, and
 * resolves a value by asking the blocks in order. Settings come from the public instance fields of
 * container objects or from module extension providers. A later registration with the same id
 * replaces the earlier one. Block order is priority: AddSettingsBlockToEngine appends at the
 * lowest priority and InsertPrioritySettingsBlockToEngine puts a block first. Both build a fresh
 * list and swap it in instead of changing the current one, so a lookup already walking the old
 * list keeps walking it undisturbed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Settings;

namespace nCrunch.Core.Settings
{
    public class SettingsEngine
    {
        private IList<SettingsBlock> _settingsBlocks = new List<SettingsBlock>();
        /// <summary>
        /// Ids compare ignoring case under the invariant culture, so "MySetting" and "mysetting"
        /// resolve to the same entry.
        /// </summary>
        private IDictionary<string, ISetting> _settingsById = new Dictionary<string, ISetting>(StringComparer.InvariantCultureIgnoreCase);

        public void AddSettingsContainers(params object[] settingsContainers)
        {
            foreach (var container in settingsContainers)
            {
                var settings = getSettingsFromSettingsContainerType(container);
                foreach (var setting in settings)
                    _settingsById[setting.Id] = setting;
            }
        }

        public IList<ISetting> getSettingsFromSettingsContainerType(object container)
        {
            var settings = new List<ISetting>();

            // Every public instance field must hold a non-null ISetting. A null throws naming the
            // field, and a value of any other type fails the cast.
            foreach (var fieldInfo in container.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var setting = fieldInfo.GetValue(container);
                if (setting == null)
                    throw new Exception($"Null setting value ({fieldInfo.Name})");

                settings.Add((ISetting) setting);
            }
            return settings;
        }

        public void AddSettingsFromModules(IDEVersion? vsVersion)
        {
            // Module settings are registered the same way as container settings, so they can
            // replace earlier ones that share an id.
            foreach (var setting in LoadSettingsFromModules(vsVersion, ServiceLocator.Get<IWorkingDirectory>().Value))
                _settingsById[setting.Id] = setting;
        }

        public ISetting[] LoadSettingsFromModules(IDEVersion? vsVersion, DirectoryPath workingDirectory)
        {
            var settings = new List<ISetting>();
            // Collects every setting from each ISettingsProvider module extension, in the order
            // the providers are returned.
            foreach (var provider in ModuleExtensionLocator.GetModuleExtensions<ISettingsProvider>())
                foreach (var setting in provider.GetSettingsToRegisterWithEngine())
                    settings.Add(setting);
            return settings.ToArray();
        }

        public void AddSettingsBlockToEngine(SettingsBlock settingsBlock)
        {
            // Copy, modify, then swap, so the list any current enumeration holds is never mutated.
            var settingsBlocks = _settingsBlocks.ToList();
            settingsBlocks.Add(settingsBlock);
            _settingsBlocks = settingsBlocks;
        }

        public void InsertPrioritySettingsBlockToEngine(SettingsBlock settingsBlock)
        {
            var settingsBlocks = _settingsBlocks.ToList();
            settingsBlocks.Insert(0, settingsBlock);
            _settingsBlocks = settingsBlocks;
        }

        public ISetting TryResolveSetting(string settingId)
        {
            return _settingsById.TryGet(settingId);
        }

        public IList<ISetting> GetSettingsOfKind(SettingKind kind)
        {
            // SettingKind is tested bitwise, so a setting whose Kind carries several flags is
            // returned for a query on any one of them.
            return _settingsById.Values.Where(s => (s.Kind & kind) != 0).ToList();
        }

        /// <summary>
        /// The first non-null value wins. With blocks [A, B], if A returns null and B returns 5,
        /// the result is 5. If every block returns null, the setting's default is used.
        /// </summary>
        public object GetSettingValue(ISetting setting, bool considerEngineModes  = true)
        {
            foreach (var block in _settingsBlocks)
            {
                var settingValue = block.GetSettingValue(setting, considerEngineModes);
                if (settingValue != null)
                    return settingValue;
            }
            return setting.GetDefaultValue();
        }

        public object GetSettingValue(ISetting setting, ComponentUniqueName applicableComponent)
        {
            foreach (var block in _settingsBlocks)
            {
                var settingValue = block.GetSettingValue(setting, applicableComponent);
                if (settingValue != null)
                    return settingValue;
            }
            return setting.GetDefaultValue();
        }

        /// <summary>
        /// Checks the same blocks as value lookup but skips the default, so it reports only
        /// explicitly declared values.
        /// </summary>
        public bool SettingHasValueDeclared(ISetting setting)
        {
            foreach (var block in _settingsBlocks)
                if (block.GetSettingValue(setting) != null)
                    return true;
            return false;
        }

        public bool SettingHasValueDeclared(ISetting setting, ComponentUniqueName applicableComponent)
        {
            foreach (var block in _settingsBlocks)
                if (block.GetSettingValue(setting, applicableComponent) != null)
                    return true;
            return false;
        }

        public bool IsSimpleModeAllowed()
        {
            // All returns true on an empty block list, so simple mode is allowed before any block
            // is added.
            return _settingsBlocks.All(s => s.IsSimpleModeAllowed());
        }

        /// <summary>
        /// Resolves every Task-kind setting for the component, including those that fall back to
        /// defaults, and passes them on as strings keyed by id.
        /// </summary>
        public TaskSettings GetComponentTaskSettings(ComponentUniqueName applicableComponent)
        {
            var settingValueStringsById = new Dictionary<string, string>();
            foreach (var setting in _settingsById.Values)
                if ((setting.Kind & SettingKind.Task) != 0)
                    settingValueStringsById[setting.Id] = setting.ConvertSettingValueToString(GetSettingValue(setting, applicableComponent));
            return new TaskSettings(settingValueStringsById);
        }
    }
}
