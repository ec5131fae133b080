/*
 * Loads and saves client settings as an XML document whose root holds a Settings child, with one
 * element per setting id, and an optional EngineModes child listing named modes with their own
 * overridden Settings. Values are converted by a type-dispatch order that getSettingElement and
 * readSettingValue share: a public ToXml or static FromXml on the value type first, then
 * IDictionary, then ITestSelector arrays, then other non-string enumerables as Value children, and
 * finally scalar text. TryLoadFrom replaces the Settings and EngineModes properties before
 * reading, and SaveTo writes whatever those properties hold. Setting ids pass through a rename map
 * and the SettingsEngine resolver, and unresolved ids become UnknownSetting instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Linq;
using nCrunch.Client.EngineModes;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.Core.Configuration.IgnoredTestSelectors;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.Settings;

namespace nCrunch.Client.Settings
{
    public class PersistentClientSettings: IPersistentClientSettings
    {
        /// <summary>
        /// The caller chooses the root element name. The file is rewritten in full, so entries not
        /// present in Settings or EngineModes are lost.
        /// </summary>
        public void SaveTo(FilePath file, string rootElementName)
        {
            if (file == null)
                throw new ArgumentNullException("file");

            var settingsElement = new XElement("Settings");

            var document = new XDocument(
                new XElement(rootElementName, settingsElement)
            );

            // Ordering by id keeps the output stable between saves. Null values are skipped, and
            // so is a null element, such as an empty selector array.
            foreach (var setting in Settings.OrderBy(s => s.Key.Id))
            {
                if (setting.Value == null)
                    continue;

                var settingElement = getSettingElement(setting.Key, setting.Value);
                if (settingElement != null)
                    settingsElement.Add(settingElement);
            }

            // The check handles both a null list and an empty one, so the EngineModes element only
            // appears when at least one mode exists.
            if (EngineModes != null && EngineModes.Any())
            {
                var engineModesElement = new XElement("EngineModes");
                document.Root.Add(engineModesElement);

                foreach (var engineMode in EngineModes)
                {
                    var engineModeElement = new XElement("EngineMode", new XElement("Name", engineMode.Id.Name));
                    engineModesElement.Add(engineModeElement);

                    var engineModeSettingsElement = new XElement("Settings");
                    // Overrides are keyed by setting id string, so each id is resolved again
                    // through getSetting to find its value type.
                    foreach (var setting in engineMode.OverriddenSettingValuesBySettingId.OrderBy(k => k.Key))
                    {
                        if (setting.Value == null)
                            continue;

                        var settingElement = getSettingElement(getSetting(setting.Key), setting.Value);
                        if (settingElement != null)
                            engineModeSettingsElement.Add(settingElement);
                    }
                    engineModeElement.Add(engineModeSettingsElement);
                }
            }

            // The read-only flag is cleared before the write so a read-only file can be
            // overwritten; content is written as UTF-8.
            file.EnsureIsNotReadOnly();
            file.WriteContent(document.ToString(), Encoding.UTF8);
        }

        private XElement getSettingElement(ISetting setting, object settingValue)
        {
            // The first matching branch wins. A type with a public instance ToXml, such as the
            // exclusion collections, serialises itself even though it is also enumerable.
            var toElementMethod = setting.ValueType.GetMethod("ToXml", BindingFlags.Public | BindingFlags.Instance);
            if (toElementMethod != null)
            {
                var element = new XElement(setting.Id);
                toElementMethod.Invoke(settingValue, new[] {element});
                return element;
            }

            if (setting.ValueType.GetInterface("IDictionary") != null)
            {
                var dictionaryElement = new XElement(setting.Id);

                // Each entry becomes a child named by its key's ToString, and XElement throws for
                // a key that is not a valid XML name.
                foreach (DictionaryEntry pair in (IDictionary)settingValue)
                    dictionaryElement.Add(new XElement(pair.Key.ToString(), pair.Value));

                return dictionaryElement;
            }

            if (setting.ValueType == typeof (ITestSelector[]))
            {
                var testSelectors = (ITestSelector[]) settingValue;

                // Returning null makes callers omit the setting, so an empty selector array is
                // stored as no element at all.
                if (testSelectors.Length == 0)
                    return null;

                var element = new XElement(setting.Id);
                foreach (var testSelector in testSelectors)
                    element.Add(testSelector.SerializeToXml());

                return element;
            }

            // String is excluded because it implements IEnumerable over its characters; without
            // this, "abc" would be written as three Value elements.
            if (setting.ValueType != typeof (string) && setting.ValueType.GetInterface("IEnumerable") != null)
            {
                var enumerable = (IEnumerable)settingValue;
                var enumerableElement = new XElement(setting.Id);

                foreach (var value in enumerable)
                    enumerableElement.Add(new XElement("Value", value));

                return enumerableElement;
            }

            return new XElement(setting.Id, settingValue.ToString());
        }

        private object readSettingValue(ISetting setting, XElement element, string settingsSource)
        {
            // Mirrors the dispatch order of getSettingElement so each value reads back through the
            // branch that wrote it; FromXml receives the whole setting element.
            var readFromXmlMethod = setting.ValueType.GetMethod("FromXml", BindingFlags.Public | BindingFlags.Static);
            if (readFromXmlMethod != null)
                return readFromXmlMethod.Invoke(null, new object[] { element });

            if (setting.ValueType.GetInterface("IDictionary") != null)
            {
                // The dictionary type needs a parameterless constructor. Each child's name becomes
                // a key, and its text goes through the setting's scalar parser with the file path
                // as the source.
                var dictionary = (IDictionary)Activator.CreateInstance(setting.ValueType);
                foreach (var item in element.Elements())
                    dictionary[item.Name.ToString()] = setting.TryParseScalarSettingValue(item.Value, settingsSource);

                return dictionary;
            }

            if (setting.ValueType == typeof (ITestSelector[]))
            {
                var testSelectors = new List<ITestSelector>();
                
                // Every child is treated as a selector whatever its name; an unrecognised name
                // throws and is caught by TryLoadFrom.
                foreach (var subElement in element.Elements())
                    testSelectors.Add(deserializeTestSelector(subElement));

                return testSelectors.ToArray();
            }

            if (setting.ValueType != typeof (string) && setting.ValueType.GetInterface("IEnumerable") != null)
            {
                var values = new List<object>();

                foreach (var subElement in element.Elements("Value"))
                {
                    // Array element text goes through the scalar parser, while other enumerable
                    // types receive the raw strings.
                    if (setting.ValueType.IsArray)
                        values.Add(setting.TryParseScalarSettingValue(subElement.Value, settingsSource));
                    else
                        values.Add(subElement.Value);
                }

                if (setting.ValueType.IsArray)
                {
                    // Builds an array of the declared element type, and Array.SetValue throws
                    // InvalidCastException when a parsed value does not fit that type.
                    var array = Array.CreateInstance(setting.ValueType.GetElementType(), values.Count);
                    for (int index = 0; index < values.Count; index++)
                        array.SetValue(values[index], index);

                    return array;
                }

                // Other enumerable types must expose a constructor taking exactly object[],
                // otherwise loading fails with the exception below.
                var constructor = setting.ValueType.GetConstructor(new[] { typeof(object[]) });
                if (constructor == null)
                    throw new Exception("Setting type " + setting.ValueType + " does not have an object array constructor");

                // Wrapping the values array in another array passes it as the single constructor
                // argument instead of spreading it as several arguments.
                return constructor.Invoke(new[] { values.ToArray() });
            }

            return setting.TryParseScalarSettingValue(element.Value, settingsSource);
        }

        private static ITestSelector deserializeTestSelector(XElement element)
        {
            // Dispatches on the element name matching a selector class's simple type name, as
            // written by each selector's SerializeToXml; six names are recognised.
            if (element.Name == typeof (NamedTestSelector).Name)
                return NamedTestSelector.DeserializeFromXml(element);
            if (element.Name == typeof (FixtureTestSelector).Name)
                return FixtureTestSelector.DeserializeFromXml(element);
            if (element.Name == typeof (RegexTestSelector).Name)
                return RegexTestSelector.DeserializeFromXml(element);
            if (element.Name == typeof (AllTestsSelector).Name)
                return AllTestsSelector.DeserializeFromXml(element);
            if (element.Name == typeof (StartsWithTestSelector).Name)
                return StartsWithTestSelector.DeserializeFromXml(element);
            if (element.Name == typeof (NamespaceTestSelector).Name)
                return NamespaceTestSelector.DeserializeFromXml(element);

            throw new SerializationException("Unknown test selector: " + element.Name);
        }

        public bool TryLoadFrom(FilePath file, SettingKind settingKind, EngineModeScope engineModeScope)
        {
            // Both collections are reset before the existence check, so a missing or failing file
            // never leaves values from an earlier load.
            Settings = new Dictionary<ISetting, object>();
            EngineModes = new List<EngineMode>();

            // A missing file returns false without reporting anything.
            if (!file.Exists())
                return false;

            try
            {
                // Any failure while reading, parsing or converting is reported once to the global
                // error list and yields false. Values stored before the failure stay in the
                // collections.
                var element = XDocument.Parse(file.ReadContentAsString()).Root;
                if (element == null)
                    return false;

                // The root element's name is not checked; only its Settings and EngineModes
                // children are read.
                var settings = element.Element("Settings");
                if (settings != null)
                    readSettings(settings, file, settingKind);
                
                var engineModes = element.Element("EngineModes");
                if (engineModes != null)
                    readEngineModes(engineModes, file, settingKind, engineModeScope);
            }
            catch(Exception ex)
            {
                GlobalErrorManager.TryAddError(
                    "The config file at '" + file + "' could not be loaded", 
                    "NCrunch experienced an error (shown below) when trying to load this config file.  NCrunch will ignore the file and use default settings instead.  "+
                    "If you make changes to your configuration, this file will be overwritten.\r\n\r\n" + ex);
                return false;
            }

            return true;
        }

        private void readEngineModes(XElement engineModesElement, FilePath settingsFile, SettingKind settingKind, EngineModeScope engineModeScope)
        {
            // A fresh ClientSettings instance supplies the id under which the engine mode colour
            // override is stored.
            var engineModeColorId = new ClientSettings().EngineModeColor.Id;
            foreach (var engineModeElement in engineModesElement.Elements("EngineMode"))
            {
                // An EngineMode element without a Name child is skipped entirely.
                var engineModeName = engineModeElement.Element("Name");
                if (engineModeName != null)
                {
                    var overriddenValues = new Dictionary<string, object>();
                    var settings = engineModeElement.Element("Settings");
                    if (settings != null)
                    {
                        var settingElements = settings.Elements();
                        // Removed setting names are dropped ignoring case before resolution, so
                        // they are neither loaded nor reported.
                        foreach (var settingElement in settingElements.Where(s => !ClientSettings.RemovedSettings.Contains(s.Name.LocalName, StringComparer.InvariantCultureIgnoreCase)))
                        {
                            var setting = getSetting(settingElement.Name.LocalName);
                            if (settingIsOfKind(settingKind, setting))
                            {
                                reportSettingAsNotLoaded(settingsFile, setting);
                            }
                            else
                            {
                                // Overrides are keyed by the resolved id, so a value under an old,
                                // renamed name is stored under its new id, and a later duplicate
                                // replaces an earlier one.
                                overriddenValues[setting.Id] = readSettingValue(setting, settingElement, settingsFile.ToString());
                            }
                        }
                    }
                    // A default colour is inserted only when the file gives none for this mode and
                    // the mode name has an entry in the default colour table.
                    if (!overriddenValues.ContainsKey(engineModeColorId) && DefaultEngineModes.ColorsPerEngineMode.ContainsKey(engineModeName.Value))
                    {
                        overriddenValues.Add(engineModeColorId, DefaultEngineModes.ColorsPerEngineMode[engineModeName.Value]);
                    }
                    // Every mode takes the scope passed in, and repeated names add separate
                    // entries.
                    EngineModes.Add(new EngineMode(new EngineModeId(engineModeName.Value, engineModeScope))
                        {
                            OverriddenSettingValuesBySettingId = overriddenValues
                        }
                    );
                }
            }
        }

        private void readSettings(XElement settingsElement, FilePath settingsFile, SettingKind settingKind)
        {
            var settingElements = settingsElement.Elements();
            // Same filtering and resolution as engine mode overrides, but values are keyed by the
            // ISetting object; the indexer replaces rather than throws on a repeated key.
            foreach (var settingElement in settingElements.Where(s => !ClientSettings.RemovedSettings.Contains(s.Name.LocalName, StringComparer.InvariantCultureIgnoreCase)))
            {
                var setting = getSetting(settingElement.Name.LocalName);
                if (settingIsOfKind(settingKind, setting))
                {
                    reportSettingAsNotLoaded(settingsFile, setting);
                }
                else
                {
                    Settings[setting] = readSettingValue(setting, settingElement, settingsFile.ToString());
                }
            }
        }

        private void reportSettingAsNotLoaded(FilePath settingsFile, ISetting setting)
        {
            // Adds one error per skipped setting element, naming the file so the user can find the
            // entry.
            var engine = ServiceLocator.Get<GlobalErrorManager>();
            engine.AddError(
                new GlobalError(
                    "Setting '" + setting.Id + "' was not loaded from " + settingsFile.GetFileName(), 
                    "The setting '" + setting.Id + "' was not loaded from the NCrunch configuration file at '" + settingsFile + "' because this setting has been declared in a scope where it is not applicable.  " +
                    "Due to limitations in the engine, not all settings can be applied at all levels in the configuration system.  "+
                    "If you are attempting to define this setting manually in XML, please inspect the configuration UI to see where it can be applied.", true));
        }

        private bool settingIsOfKind(SettingKind settingKind, ISetting setting)
        {
            // Returns true when the setting is known but its Kind flags share no bit with the
            // file's kind, meaning it is not applicable here; callers then report it and skip it.
            // With Kind 01 and settingKind 10 the AND is 0, so the result is true. An
            // UnknownSetting always gives false and is loaded.
            return !(setting is UnknownSetting) && (setting.Kind & settingKind) == 0;
        }

        private ISetting getSetting(string settingId)
        {
            // Apply renamings for backwards compatibility
            settingId = ClientSettings.RenamedSettings.TryGet(settingId) ?? settingId;

            // An id the engine cannot resolve becomes an UnknownSetting carrying that id, so
            // reading continues instead of failing.
            return ServiceLocator.Get<SettingsEngine>().TryResolveSetting(settingId) ?? new UnknownSetting(settingId);
        }

        /// <summary>
        /// Filled by TryLoadFrom and read by SaveTo, which skips entries whose value is null.
        /// </summary>
        public IDictionary<ISetting, object> Settings { get; set; }
        public IList<EngineMode> EngineModes { get; set; }
    }
}
