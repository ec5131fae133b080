/*
 * Shared helpers that read direct children of the XML root and store parsed values in Settings,
 * keyed by setting. Subclasses must assign Settings and _legacyConfigFile before calling the load
 * helpers, which write into the dictionary and pass the path as the source of each parsed value.
 */
using System.Xml.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;
using System.Collections.Generic;

namespace nCrunch.Client.Settings.LegacySettingsHandling
{
    public abstract class LegacyV2SettingsImporter
    {
        protected FilePath _legacyConfigFile;

        /// <summary>
        /// Never returns null: a missing element gives an empty array, "a;b" gives "a" and "b", and
        /// an empty element gives one empty string. Parts are not trimmed.
        /// </summary>
        protected static string[] readStringArray(XDocument document, string elementName, char separator = ';')
        {
            var arrayValue = readString(document, elementName);
            if (arrayValue != null)
                return arrayValue.Split(separator);

            return new string[0];
        }

        /// <summary>
        /// Only direct children of the root are searched; a missing element gives null and an empty
        /// one gives "".
        /// </summary>
        protected static string readString(XDocument document, string elementName)
        {
            var element = document.Root.Element(elementName);
            if (element != null)
                return element.Value;

            return null;
        }

        protected void tryLoadStringValueFromXml(ISetting setting, XDocument document, string elementName)
        {
            var value = readString(document, elementName);
            if (value.IsEmptyOrNull())
                return;

            // A null result or one equal to the default stores nothing, so only non-default values
            // reach Settings.
            var result = setting.TryParseScalarSettingValue(value, _legacyConfigFile.ToString());
            if (result != null &&
                !result.Equals(setting.GetDefaultValue()))
            {
                Settings[setting] = result;
            }
        }

        protected void tryLoadStringArrayFromXml(ISetting setting, XDocument document, string elementName)
        {
            var value = readStringArray(document, elementName);

            if (value is null)
                return;

            if (value.Length > 0)
            {
                Settings[setting] = value;
            }
        }

        /// <summary>
        /// Unlike tryLoadStringValueFromXml, an empty element is still passed to the parser; only a
        /// missing one is skipped.
        /// </summary>
        protected void tryLoadLegacySettingValueFromXml(string settingId, XDocument document, string elementName)
        {
            var setting = ServiceLocator.Get<SettingsEngine>().TryResolveSetting(settingId);
            if (setting is null)
                return;

            var value = readString(document, elementName);
            if (value is null)
                return;

            var result = setting.TryParseScalarSettingValue(value, _legacyConfigFile.ToString());
            if (result != null &&
                !result.Equals(setting.GetDefaultValue()))
            {
                Settings[setting] = result;
            }
        }

        public IDictionary<ISetting, object> Settings { get; set; }
    }
}
