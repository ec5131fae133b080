/*
 * Keeps the registry of known settings, keyed by id without regard to case, plus an ordered list
 * of settings blocks. Every value lookup walks the blocks in list order and returns the first
 * non-null answer, falling back to the setting's default when no block answers. Block order
 * therefore sets precedence. Settings are registered from reflected container objects or from
 * module extensions, and blocks are appended or inserted at the front.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Settings;

namespace nCrunch.Core.Settings
{
    public class SettingsEngine
    {
        /// <summary>
        /// Replaced, never modified in place, so a lookup already enumerating the old list is not
        /// disturbed when a block is added.
        /// </summary>
        private IList<SettingsBlock> _settingsBlocks = new List<SettingsBlock>();
        private IDictionary<string, ISetting> _settingsById = new Dictionary<string, ISetting>(StringComparer.InvariantCultureIgnoreCase);

        public void AddSettingsContainers(params object[] settingsContainers)
        {
            foreach (var container in settingsContainers)
                foreach (var setting in getSettingsFromSettingsContainerType(container))
                    _settingsById[setting.Id] = setting;
        }

        public IList<ISetting> getSettingsFromSettingsContainerType(object container)
        {
            var result = new List<ISetting>();
            // Every public instance field must hold a non-null ISetting. A null field throws, and
            // a field of another type fails the cast.
            foreach (var field in container.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var value = field.GetValue(container);
                if (value == null) throw new Exception($"Null setting value ({field.Name})");
                result.Add((ISetting) value);
            }
            return result;
        }

        public void AddSettingsFromModules(IDEVersion? vsVersion = null)
        {
            foreach (var setting in LoadSettingsFromModules(vsVersion, ServiceLocator.Get<IWorkingDirectory>().Value))
                _settingsById[setting.Id] = setting;
        }

        /// <summary>
        /// Only collects settings from every ISettingsProvider extension; AddSettingsFromModules is
        /// what registers them with the engine.
        /// </summary>
        public ISetting[] LoadSettingsFromModules(IDEVersion? vsVersion, DirectoryPath workingDirectory)
        {
            var settings = new List<ISetting>();
            foreach (var provider in ModuleExtensionLocator.GetModuleExtensions<ISettingsProvider>())
                foreach (var setting in provider.GetSettingsToRegisterWithEngine())
                    settings.Add(setting);
            return settings.ToArray();
        }

        public void AddSettingsBlockToEngine(SettingsBlock settingsBlock)
        {
            var newBlockList = _settingsBlocks.ToList();
            newBlockList.Add(settingsBlock);
            _settingsBlocks = newBlockList;
        }

        public void InsertPrioritySettingsBlockToEngine(SettingsBlock settingsBlock)
        {
            var newBlockList = _settingsBlocks.ToList();
            newBlockList.Insert(0, settingsBlock);
            _settingsBlocks = newBlockList;
        }

        public ISetting TryResolveSetting(string settingId)
        {
            return _settingsById.TryGet(settingId);
        }

        public IList<ISetting> GetSettingsOfKind(SettingKind kind)
        {
            // Kind is a bit mask, and any shared bit counts as a match, so asking for Task or
            // Component returns a setting whose kind is Task alone.
            return _settingsById.Values.Where(s => (s.Kind & kind) != 0).ToList();
        }

        public object GetSettingValue(ISetting setting, bool considerEngineModes = true)
        {
            foreach (var settingsBlock in _settingsBlocks)
            {
                var result = settingsBlock.GetSettingValue(setting, considerEngineModes);
                if (result != null)
                    return result;
            }
            return setting.GetDefaultValue();
        }

        public object GetSettingValue(ISetting setting, ComponentUniqueName applicableComponent)
        {
            foreach (var settingsBlock in _settingsBlocks)
            {
                var result = settingsBlock.GetSettingValue(setting, applicableComponent);
                if (result != null)
                    return result;
            }
            return setting.GetDefaultValue();
        }

        /// <summary>
        /// Same walk as GetSettingValue but without the default fallback, so it reports whether any
        /// block declares the setting.
        /// </summary>
        public bool SettingHasValueDeclared(ISetting setting)
        {
            foreach (var settingsBlock in _settingsBlocks)
            {
                var result = settingsBlock.GetSettingValue(setting);
                if (result != null)
                    return true;
            }
            return false;
        }

        public bool SettingHasValueDeclared(ISetting setting, ComponentUniqueName applicableComponent)
        {
            foreach (var settingsBlock in _settingsBlocks)
            {
                var result = settingsBlock.GetSettingValue(setting, applicableComponent);
                if (result != null)
                    return true;
            }
            return false;
        }

        public bool IsSimpleModeAllowed()
        {
            // Returns true when there are no blocks, since All over an empty list is true.
            return _settingsBlocks.All(s => s.IsSimpleModeAllowed());
        }

        public TaskSettings GetComponentTaskSettings(ComponentUniqueName applicableComponent)
        {
            var settingsById = new Dictionary<string, string>();
            foreach (var setting in _settingsById.Values)
            {
                // Each task-kind setting's effective value for the component, from a block or the
                // default, is converted to its string form and stored under its id.
                if ((setting.Kind & SettingKind.Task) != 0)
                    settingsById[setting.Id] = setting.ConvertSettingValueToString(GetSettingValue(setting, applicableComponent));
            }

            return new TaskSettings(settingsById);
        }
    }
}
