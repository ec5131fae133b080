/*
 * Turns an engine mode and its overridden settings into JSON result objects for MCP tools. The
 * mode constructor copies identity data from the mode's Id. It then builds one
 * McpEngineModeOverriddenSetting per entry of OverriddenSettingValuesBySettingId. Each of those
 * looks up its setting through the SettingsEngine service to add a readable name, a category and a
 * formatted value.
 */
using System;
using System.Linq;
using nCrunch.Client.EngineModes;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using nCrunch.Common;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;

namespace nCrunch.Client.MCP
{
    [Serializable]
    public class McpEngineMode
    {
        [JsonProperty("id")]
        [McpToolResult("Stable NCrunch engine mode ID to pass to SetEngineMode.")]
        public string Id { get; private set; }

        [JsonProperty("name")]
        [McpToolResult("Display name of the engine mode.")]
        public string Name { get; private set; }

        [JsonProperty("scope")]
        [JsonConverter(typeof(StringEnumConverter))]
        [McpToolResult("Scope where the engine mode is defined.")]
        public EngineModeScope Scope { get; private set; }

        [JsonProperty("isCurrent")]
        [McpToolResult("Whether this engine mode is currently selected.")]
        public bool IsCurrent { get; private set; }

        [JsonProperty("overriddenSettings")]
        [McpToolResult("Settings overridden by this engine mode.")]
        public McpEngineModeOverriddenSetting[] OverriddenSettings { get; private set; }

        /// <summary>
        /// Private parameterless constructor for Json.NET when it reads a result back; the private
        /// setters marked with JsonProperty are then filled by name.
        /// </summary>
        [JsonConstructor]
        private McpEngineMode()
        {
        }

        public McpEngineMode(EngineMode engineMode, bool isCurrent)
        {
            // Id is the identifier's ToString form, while Name and Scope are read separately from
            // the same identifier.
            Id = engineMode.Id.ToString();
            Name = engineMode.Id.Name;
            Scope = engineMode.Id.Scope;
            IsCurrent = isCurrent;
            // Ordering by setting ID gives the array the same order on every call, whatever order
            // the dictionary enumerates in.
            OverriddenSettings = engineMode
                .OverriddenSettingValuesBySettingId
                .OrderBy(p => p.Key)
                .Select(p => new McpEngineModeOverriddenSetting(p.Key, p.Value))
                .ToArray();
        }
    }

    [Serializable]
    public class McpEngineModeOverriddenSetting
    {
        [JsonProperty("settingId")]
        [McpToolResult("NCrunch setting ID overridden by the engine mode.")]
        public string SettingId { get; private set; }

        [JsonProperty("settingName")]
        [McpToolResult("Human-readable setting name when the setting can be resolved.", IsNullable = true)]
        public string SettingName { get; private set; }

        [JsonProperty("settingCategory")]
        [McpToolResult("Human-readable setting category when the setting can be resolved.", IsNullable = true)]
        public string SettingCategory { get; private set; }

        [JsonProperty("value")]
        [McpToolResult("Serialized setting value applied by the engine mode.", IsNullable = true)]
        public string Value { get; private set; }

        [JsonProperty("valueType")]
        [McpToolResult("Runtime type of the setting value.", IsNullable = true)]
        public string ValueType { get; private set; }

        [JsonConstructor]
        private McpEngineModeOverriddenSetting()
        {
        }

        /// <summary>
        /// When the setting ID cannot be resolved, name and category stay null and the value falls
        /// back to the object's own ToString.
        /// </summary>
        public McpEngineModeOverriddenSetting(string settingId, object value)
        {
            var setting = ServiceLocator.Get<SettingsEngine>().TryResolveSetting(settingId);
            SettingId = settingId;
            SettingName = setting?.Name;
            SettingCategory = setting?.Category;
            // A resolved setting formats its own value; otherwise a null value stays null, and for
            // example an unresolvable ID with the value 5 gives "5".
            Value = setting != null ? setting.ConvertSettingValueToString(value) : value?.ToString();
            // This is the runtime type's full name, such as System.Int32, or null when the value
            // is null.
            ValueType = value?.GetType().FullName;
        }
    }
}
