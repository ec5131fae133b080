/*
 * Holds setting values given on a command line as overrides keyed by setting id. Each factory
 * parses arguments in "--name value" pairs. Each name is resolved through the SettingsEngine from
 * the ServiceLocator, and its text is converted to the setting's type and stored. The
 * GetSettingValue overrides then look up only these stored values. The console-tool factory
 * presets verbose logging before parsing, so an explicit argument can replace it.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Logging;
using nCrunch.Common.Settings;

namespace nCrunch.Core.Settings
{
    public class ConsoleSettingsBlock : SettingsBlock
    {
        private readonly Dictionary<string, object> _settingOverrides = new Dictionary<string, object>();

        private ConsoleSettingsBlock()
        {
        }

        public static ConsoleSettingsBlock CreateForGridNode(params string[] commandLineArgs)
        {
            var settings = new ConsoleSettingsBlock(); 
           
            settings.ParseCommandLineSettings(commandLineArgs);

            return settings;
        }

        public static ConsoleSettingsBlock CreateForConsoleTool(params string[] commandLineArgs)
        {
            var settings = new ConsoleSettingsBlock();

            // Set before parsing so that a command-line argument for the same setting overwrites
            // this default.
            settings._settingOverrides[new CoreSettings().LogVerbosity.Id] = LogVerbosity.Verbose;
            settings.ParseCommandLineSettings(commandLineArgs);

            return settings;
        }

        private void ParseCommandLineSettings(string[] args)
        {
            foreach (var arg in ParseCommandLineArgs(args))
                this.AddSettingValueFromCommandLine(arg.Key, arg.Value);
        }

        private List<KeyValuePair<string, string>> ParseCommandLineArgs(string[] args)
        {
            var result = new List<KeyValuePair<string, string>>();

            // Steps by two because each option is followed by its value. For example,
            // {"--a","1","x","y"} yields a=1, while "x" and "y" are skipped together because "x"
            // lacks the "--" prefix.
            for (var lp = 0; lp < args.Length; lp += 2)
            {
                var option = args[lp];

                if (option.StartsWith("--"))
                {
                    // A final option with no value is rejected instead of reading past the end of
                    // the array.
                    if (lp + 1 == args.Length)
                        throw new UserException("Command line option " + option + " is missing a corresponding value");

                    // TrimStart removes every leading dash, so "--Foo" is stored as "Foo".
                    result.Add(new KeyValuePair<string, string>(option.TrimStart('-'), args[lp + 1]));
                }
            }

            return result;
        }

        public void AddSettingValueFromCommandLine(string settingId, string settingValue)
        {
            object value;

            var setting = ServiceLocator.Get<SettingsEngine>().TryResolveSetting(settingId);
            if (setting == null)
                throw new UserException("\"" + settingId + "\" is not a recognized nCrunch setting");

            try
            {
                // String-array settings take a semicolon-separated list, so "a;b" gives two
                // elements. Other types use the setting's own parser.
                value = setting.ValueType == typeof(string[])
                    ? settingValue.Split(';')
                    : setting.TryParseSettingValue(settingValue, "Command-line argument");

                if (value == null)
                    throw new UserException("\"" + settingId + "\" is not a recognized nCrunch setting");
            }
            catch (Exception e)
            {
                // UserExceptions raised inside the block keep their message. Any other failure is
                // reported as an invalid value.
                if (e is UserException)
                    throw;

                throw new UserException("\"" + settingValue + "\" is not a valid value for \"" + settingId + "\"");
            }

            // Keyed by the resolved setting's Id, so a later argument for the same setting
            // replaces an earlier one.
            _settingOverrides[setting.Id] = value;
        }

        public override object GetSettingValue(ISetting setting, ComponentUniqueName applicableComponent)
        {
            // The component argument plays no part in the lookup. Only the setting's Id is used.
            return _settingOverrides.TryGet(setting.Id);
        }

        public override object GetSettingValue(ISetting setting, bool considerEngineModes = true)
        {
            // The engine-mode flag plays no part in the lookup either.
            return _settingOverrides.TryGet(setting.Id);
        }
    }
}
