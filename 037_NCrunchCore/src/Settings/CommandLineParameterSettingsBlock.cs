/*
 * Turns command-line arguments into setting overrides. Each argument starting with a dash names a
 * setting, and the argument after it is its value. The pair is resolved through the settings
 * engine, parsed and stored by setting id. The special name 'default' instead resets the setting
 * named by the value to its default value. Lookups return the stored override whatever component
 * or engine mode is asked for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Settings;

namespace nCrunch.Core.Settings
{
	/// <summary>
	/// Defines configuration settings based on the command line.
	/// </summary>
	public class CommandLineParameterSettingsBlock : SettingsBlock
	{
		private CommandLineParameterSettingsBlock()
		{
		}

		/// <summary>
		/// Keyed by the resolved setting's Id, not the raw argument text, so two arguments naming
		/// the same setting leave only the later value.
		/// </summary>
		private readonly Dictionary<string, object> _overriddenSettingValuesBySettingIds = new Dictionary<string, object>();

		private void applyConfigurationFromCommandLine(string[] commandLineArgs)
		{
			foreach (var configSetting in getConfigSettings(commandLineArgs))
				AddSettingValueFromCommandLine(configSetting.Key, configSetting.Value);
		}

		private List<KeyValuePair<string, string>> getConfigSettings(string[] commandLineArgs)
		{
			var settings = new List<KeyValuePair<string, string>>();

			for (var i = 0; i < commandLineArgs.Length; i++)
			{
				var arg = commandLineArgs[i];

				if (arg.StartsWith("-"))
				{
					// A dash argument in last position has no value to pair with, so it is
					// rejected before reading past the array.
					if (i + 1 == commandLineArgs.Length)
						throw new UserException("Config setting name specified (" + arg + ") but no value was given");

					// All leading dashes are trimmed, so '-x' and '--x' name the same setting; the
					// value is taken as is, even if it starts with a dash.
					settings.Add(new KeyValuePair<string, string>(arg.TrimStart('-'), commandLineArgs[i + 1]));
					// Skips the value so it is not read as a name; for example
					// ['-a','1','b','-c','2'] yields (a,1) and (c,2) and ignores 'b'.
					i++;
				}
			}

			return settings;
		}

		public static CommandLineParameterSettingsBlock CreateForGridNode(params string[] commandLineArgs)
		{
			var settingsBlock = new CommandLineParameterSettingsBlock();
			settingsBlock.applyConfigurationFromCommandLine(commandLineArgs);

			return settingsBlock;
		}

		public static CommandLineParameterSettingsBlock CreateForConsoleTool(params string[] commandLineArgs)
		{
			var settingsBlock = new CommandLineParameterSettingsBlock();
			var coreSettings = new CoreSettings(); // Required to pick up settings defined inside nCrunch.Core as command-line settings
			settingsBlock.applyConfigurationFromCommandLine(commandLineArgs);

			return settingsBlock;
		}

		public void AddSettingValueFromCommandLine(string settingId, string settingValue)
		{
			var settingsEngine = ServiceLocator.Get<SettingsEngine>();

			// With the name 'default' in any case, the value is itself a setting name, so
			// '-default X' stores X's default and replaces any earlier command-line value for X.
			if (shouldTheSettingBeResetToTheDefaultValue(settingId))
			{
				var settingToReset = settingsEngine.TryResolveSetting(settingValue);
				if (settingToReset == null)
					throw new UserException($"Configuration setting '{settingValue}' was not found");

				_overriddenSettingValuesBySettingIds[settingToReset.Id] = settingToReset.GetDefaultValue();
				return;
			}
				
			var setting = settingsEngine.TryResolveSetting(settingId);
			if (setting == null)
				throw new UserException($"Configuration setting '{settingId}' was not found");

			try
			{
				var valueObject = GetCommandLineValue(settingValue, setting);

				// A null result means the text could not be parsed for this setting's type.
				if (valueObject == null)
					throw new UserException("Configuration setting '" + settingId + "' could not be parsed from '" + settingValue + "'.  Not all settings can be overridden using the command line.  It may be necessary to specify this setting in a configuration file instead.");

				// Make sure the value can be stored as a setting value
				setting.ConvertSettingValueToString(valueObject);

				_overriddenSettingValuesBySettingIds[setting.Id] = valueObject;
			}
			catch (Exception e)
			{
				// UserExceptions from the checks above pass through unchanged, while any other
				// failure from parsing or conversion is wrapped with the argument and setting
				// names.
				if (e is UserException)
					throw;

				throw new UserException("Unable to convert value '" + settingValue + "' into a type that can be used for configuration setting '" + settingId + "': " + e.Message);
			}
		}

		private static bool shouldTheSettingBeResetToTheDefaultValue(string settingId)
		{
			return settingId.Equals("default", StringComparison.InvariantCultureIgnoreCase);
		}

		private static object GetCommandLineValue(string settingValue, ISetting setting)
		{
			// String array settings take a semicolon-separated list, so 'a;b' becomes two
			// elements.
			if (setting.ValueType == typeof(string[]))
				return settingValue.Split(';');

			return setting.TryParseSettingValue(settingValue, "Command-line argument");
		}

		/// <summary>
		/// Both overloads ignore the component and engine-mode arguments, so one override applies
		/// everywhere.
		/// </summary>
		public override object GetSettingValue(ISetting setting, ComponentUniqueName applicableComponent)
		{
			return _overriddenSettingValuesBySettingIds.TryGet(setting.Id);
		}

		public override object GetSettingValue(ISetting setting, bool considerEngineModes = true)
		{
			return _overriddenSettingValuesBySettingIds.TryGet(setting.Id);
		}
	}
}
