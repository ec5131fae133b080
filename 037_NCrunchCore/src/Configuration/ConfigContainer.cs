/*
 * Base for configuration objects whose public scalar properties are persisted by reflection to XML
 * (through the config I/O manager and a file path) or to the local-machine registry, with virtual
 * hooks that subclasses override for list-like values. Subclass property accessors go through
 * DoSetProperty and DoGetProperty, which share one monitor. Each locked set ends by saving the
 * file and publishing a ConfigFileUpdatedEvent for the file path. Loading runs inside an
 * unpersisted update, which holds the same lock but suppresses that save and publish, so reading a
 * file never writes it back. Containers for the same path hear each other's events and reload,
 * ignoring their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core.Configuration.IgnoredTestSelectors;

namespace nCrunch.Core.Configuration
{
    public abstract class ConfigContainer
    {
        /// <summary>
        /// Monitor target for every property read and write and for whole loads. Monitor is
        /// reentrant, so nested Begin/End pairs on one thread do not deadlock.
        /// </summary>
        private readonly object _lockHandle = new object();
        /// <summary>
        /// True while an unpersisted update is open, and EndPropertyUpdate checks it to skip the
        /// save and the event. It is a single flag, not a count, so an inner
        /// EndUnpersistedUpdateOfProperties clears it even while an outer update is still open.
        /// </summary>
        private bool _suppressSaveToFileOnUpdate;

        /// <summary>
        /// This attribute excludes the path from reflective storage, so the path itself is never
        /// written into or read from the file or registry.
        /// </summary>
        [StoredManually]
        public FilePath ConfigFilePath { get; private set; }

		

        public ConfigContainer(FilePath configFilePath)
        {
            ConfigFilePath = configFilePath;

            // A null path means there is no file backing: there is no subscription, and Dispose
            // and IsConfigFileReadOnly skip the path as well.
            if (configFilePath != null)
            {
                EventRouter.SubscribeTo<ConfigFileUpdatedEvent>(configFileUpdated, EventSubscriptionThread.Self, configFilePath);
            }
        }

		/// <summary>
		/// Reloads when a ConfigFileUpdatedEvent for this path comes from any instance other than
		/// this one. Skipping its own events avoids re-reading what it just saved.
		/// </summary>
		private void configFileUpdated(ConfigFileUpdatedEvent e)
		{
			if (!e.EventOriginatedFromContainer(this))
				LoadFromFile();
		}

	    /// <summary>
	    /// Call this to stop receiving reload events. It unsubscribes only when the constructor
	    /// subscribed.
	    /// </summary>
	    public void Dispose()
	    {
		    if (ConfigFilePath != null)
		    {
				EventRouter.UnsubscribeFrom<ConfigFileUpdatedEvent>(configFileUpdated);
		    }
	    }

	    /// <summary>
	    /// Name of the XML root element. ReadFromXml ignores documents whose root has another name.
	    /// </summary>
	    protected abstract string GetRootElementName();

        /// <summary>
        /// The whole string is parsed first, so malformed XML throws before any property changes. A
        /// document with the wrong root is ignored without error, and properties whose elements are
        /// absent keep their current values.
        /// </summary>
        public void ReadFromXml(string configXml)
        {
            XDocument doc = XDocument.Parse(configXml);
            XElement configElement = doc.Element(GetRootElementName());

            if (configElement == null)
                return;

            // Holds the lock and suppresses saving, so setters triggered during the load neither
            // rewrite the file nor publish update events. The finally releases both even when a
            // value fails to parse.
            BeginUnpersistedUpdateOfProperties();

            try
            {
                loadProperties(doc, configElement);
            }
            finally
            {
                EndUnpersistedUpdateOfProperties();
            }
        }

		/// <summary>
		/// Writes each stored scalar property as a child element named after it, then lets the
		/// subclass append list-like data. A null value becomes an empty element, which
		/// loadProperties later reads as an empty string. For example, a property Mode = Fast
		/// yields &lt;Mode&gt;Fast&lt;/Mode&gt;, which Enum.Parse reads back.
		/// </summary>
		public string WriteToXml()
		{
			XDocument doc = new XDocument(new XElement(GetRootElementName()));

			foreach (PropertyInfo prop in getAllStoredProperties())
				doc.Root.Add(new XElement(prop.Name, prop.GetValue(this, null)));

			SaveNonScalarElementsToXml(doc);

			return doc.ToString();
		}

        /// <summary>
        /// Registry key used by WriteToRegistry and ReadFromRegistry. The base returns null, so
        /// subclasses that use the registry override it.
        /// </summary>
        protected virtual string RegistryPath
        {
            get { return null; }
        }

        /// <summary>
        /// Writes each stored property as a string value under RegistryPath, passing null values
        /// through as null, then calls the non-scalar hook.
        /// </summary>
        public void WriteToRegistry()
        {
            var registry = ServiceLocator.Get<IRegistryWrapper>();

            foreach (var prop in getAllStoredProperties())
            {
                var value = prop.GetValue(this, null);
                registry.WriteStringToLocalMachine(RegistryPath, prop.Name, value == null ? null : value.ToString());
            }

            SaveNonScalarElementsToRegistry(registry);
        }

        public void ReadFromRegistry()
        {
            var registry = ServiceLocator.Get<IRegistryWrapper>();

            foreach (var prop in getAllStoredProperties())
            {
                string value = registry.ReadStringFromLocalMachine(RegistryPath, prop.Name);

                // A missing value is skipped for value types, enums included, because parsing null
                // into them would throw. Reference-type properties are still passed the missing
                // value.
                if (!prop.PropertyType.IsValueType || value != null)
                    setPropertyValue(prop, value);
            }

            LoadNonScalarElementsFromRegistry(registry);
        }

        /// <summary>
        /// Only elements that exist are applied. The subclass then reads its list-like data from
        /// the whole document.
        /// </summary>
        private void loadProperties(XDocument doc, XElement configElement)
        {
            foreach (PropertyInfo prop in getAllStoredProperties())
            {
                XElement element = configElement.Element(prop.Name);
                if (element != null)
                    setPropertyValue(prop, element.Value);
            }

            LoadNonScalarElementsFromXml(doc);
        }

        /// <summary>
        /// Converts a stored string into the property's type. Enums parse case-insensitively,
        /// DirectoryPath and FilePath are built from absolute paths, and everything else goes
        /// through Convert.ChangeType with invariant number formatting, so "1.5" reads as one and a
        /// half under any thread culture. Conversion failures propagate to the caller.
        /// </summary>
        private void setPropertyValue(PropertyInfo property, string value)
        {
            if (property.PropertyType.IsEnum)
            {
                property.SetValue(this, Enum.Parse(property.PropertyType, value, true), null);
            }
            else if (property.PropertyType == typeof(DirectoryPath))
            {
                property.SetValue(this, DirectoryPath.FromAbsolutePath(value), null);
            }
            else if (property.PropertyType == typeof(FilePath))
            {
                property.SetValue(this, FilePath.FromAbsolutePath(value), null);
            }
            else
            {
                var converted = Convert.ChangeType(value, property.PropertyType, (NumberFormatInfo)CultureInfo.InvariantCulture.GetFormat(typeof(NumberFormatInfo)));
                property.SetValue(this, converted, null);
            }
        }

        /// <summary>
        /// Public instance properties of the runtime subclass type that are scalar and not marked
        /// StoredManually. These are the only values the reflective XML and registry code touches.
        /// </summary>
        private IEnumerable<PropertyInfo> getAllStoredProperties()
        {
            return GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => propertyIsScalar(p) && !p.GetCustomAttributes(true).OfType<StoredManuallyAttribute>().Any());
        }

        /// <summary>
        /// A type counts as scalar unless it implements IEnumerable. String implements it but is
        /// kept as scalar, while arrays and lists are left to the non-scalar hooks.
        /// </summary>
        private static bool propertyIsScalar(PropertyInfo property)
        {
            return property.PropertyType.GetInterface(typeof (System.Collections.IEnumerable).FullName) == null || property.PropertyType == typeof (String);
        }

		/// <summary>
		/// Reads the file through IConfigIOManager under an unpersisted update. LoadCrunchConfig
		/// calls ReadFromXml, which opens a second, nested unpersisted update on the same thread.
		/// Exceptions from the manager still release the lock through the finally.
		/// </summary>
		public void LoadFromFile()
        {
            BeginUnpersistedUpdateOfProperties();

            try
            {
                ServiceLocator.Get<IConfigIOManager>().LoadCrunchConfig(this);
            }
            finally
            {
                EndUnpersistedUpdateOfProperties();
            }
        }

        /// <summary>
        /// Writes through IConfigIOManager without taking the lock itself. EndPropertyUpdate calls
        /// it while the lock is still held.
        /// </summary>
        public void SaveToFile()
        {
            ServiceLocator.Get<IConfigIOManager>().SaveCrunchConfig(this);
        }

        /// <summary>
        /// Hooks for subclasses with list-like settings; the base versions do nothing. The XML
        /// hooks run after the scalar properties have been written or read.
        /// </summary>
        protected virtual void SaveNonScalarElementsToXml(XDocument document)
        {
        }

        protected virtual void LoadNonScalarElementsFromXml(XDocument document)
        {
        }

        protected virtual void SaveNonScalarElementsToRegistry(IRegistryWrapper registry)
        {
        }

        protected virtual void LoadNonScalarElementsFromRegistry(IRegistryWrapper registry)
        {
        }

        /// <summary>
        /// Lock and Unlock must pair on the same thread, since Monitor.Exit throws if the caller
        /// does not own the monitor.
        /// </summary>
        protected void Lock()
        {
            Monitor.Enter(_lockHandle);
        }

        protected void Unlock()
        {
            Monitor.Exit(_lockHandle);
        }

        protected void BeginPropertyUpdate()
        {
            Lock();
        }

        /// <summary>
        /// Unless suppressed, saves the file and then publishes the update event with this instance
        /// as origin. Other containers on the path reload, while this one ignores the event. The
        /// lock is released only after both steps.
        /// </summary>
        protected void EndPropertyUpdate()
        {
            if (!_suppressSaveToFileOnUpdate)
            {
                SaveToFile();
	            EventRouter.Publish(new ConfigFileUpdatedEvent(ConfigFilePath, this));
            }


            Unlock();
        }

        /// <summary>
        /// Used around loads so that property setters inside them do not save or publish. Call
        /// EndUnpersistedUpdateOfProperties in a finally, as ReadFromXml and LoadFromFile do.
        /// </summary>
        public void BeginUnpersistedUpdateOfProperties()
        {
            Lock();
            _suppressSaveToFileOnUpdate = true;
        }

        public void EndUnpersistedUpdateOfProperties()
        {
            _suppressSaveToFileOnUpdate = false;
            Unlock();
        }

        /// <summary>
        /// Runs a setter body under the lock. The finally always reaches EndPropertyUpdate, so the
        /// file is saved and the event published even if the body throws, unless an unpersisted
        /// update is open.
        /// </summary>
        protected void DoSetProperty(Action x)
        {
            BeginPropertyUpdate();

            try
            {
                x();
            }
            finally
            {
                EndPropertyUpdate();
            }
        }

        /// <summary>
        /// Runs a getter body under the same lock, so it never sees a half-finished set or load.
        /// Nothing is saved.
        /// </summary>
        protected T DoGetProperty<T>(Func<T> x)
        {
            Lock();

            try
            {
                return x();
            }
            finally
            {
                Unlock();
            }
        }

	    /// <summary>
	    /// False when there is no path or the file does not exist yet; true only for an existing
	    /// read-only file.
	    /// </summary>
	    public bool IsConfigFileReadOnly()
	    {
			if (ConfigFilePath == null)
				return false;

		    return ConfigFilePath.Exists() && ConfigFilePath.IsReadOnly();
	    }

        // This should return null from now on
        public virtual FilePath GetLegacyConfigFilePath()
        {
            return null;
        }

        /// <summary>
        /// Joins the values into one element; null or empty arrays write nothing, and
        /// readStringArray then returns an empty array. For example, {"a","b"} is stored as "a;b"
        /// and split back into two items. A value containing the separator comes back as extra
        /// items.
        /// </summary>
        protected static void writeStringArray(XDocument document, string[] values, string elementName, string seperator = ";")
        {
            if (values == null || values.Length == 0) return;

            var str = String.Join(seperator, values);
            writeString(document, str, elementName);
        }

        /// <summary>
        /// Null writes no element, so readString returns null for it. An empty string still writes
        /// an element.
        /// </summary>
        protected static void writeString(XDocument document, string value, string elementName)
        {
            if (value == null) return;
            var configElement = new XElement(elementName) {Value = value};
            document.Root.Add(configElement);
        }

        /// <summary>
        /// A missing element gives an empty array rather than null.
        /// </summary>
        protected static string[] readStringArray(XDocument document, string elementName, char seperator = ';')
        {
            var str = readString(document, elementName);

            if (str != null)
            {
                return str.Split(seperator);
            }

            return new string[0];
        }

        protected static string readString(XDocument document, string elementName)
        {
            var node = document.Root.Element(elementName);

            if (node != null)
            {
                return node.Value;
            }

            return null;
        }

        /// <summary>
        /// Null or empty lists write no IgnoredTests element. Otherwise each selector serializes
        /// itself as a child element.
        /// </summary>
        protected static void writeIgnoredTests(XDocument document, IList<ITestSelector> ignoredTestSelectors)
        {
            if (ignoredTestSelectors != null && ignoredTestSelectors.Count > 0)
            {
                XElement configElement = new XElement("IgnoredTests");
                foreach (ITestSelector testSelector in ignoredTestSelectors)
                {
                    configElement.Add(testSelector.SerializeToXml());
                }

                document.Root.Add(configElement);
            }
        } 

        /// <summary>
        /// Rebuilds each child through deserializeTestSelector, so one unknown element name throws
        /// SerializationException for the whole list. Regex selectors are then mapped to simpler
        /// forms.
        /// </summary>
        protected static ITestSelector[] readIgnoredTests(XDocument document)
        {
            var testElement = document.Root.Element("IgnoredTests");

            if (testElement == null)
            {
                return new ITestSelector[0];
            }

            var ignoredTests = new List<ITestSelector>();

            testElement.Elements().Do(x =>
            {
                ignoredTests.Add(deserializeTestSelector(x));
            });

            return ConvertLegacyTestSelectors(ignoredTests.ToArray());
        }

        /// <summary>
        /// Replaces regex selectors that match simple patterns; all others pass through in order.
        /// The regex ".*" becomes AllTestsSelector. A regex ending in \..* is treated as one
        /// fixture: for My\.Fixture\..* the last three characters are cut, giving My\.Fixture\, and
        /// then backslashes are removed, giving FixtureName My.Fixture.
        /// </summary>
        public static ITestSelector[] ConvertLegacyTestSelectors(IList<ITestSelector> legacySelectors)
        {
            var convertedSelectors = new List<ITestSelector>(legacySelectors.Count);

            foreach (var selector in legacySelectors)
            {
                if (selector is RegexTestSelector)
                {
                    var regex = ((RegexTestSelector) selector).RegularExpression;

                    if (regex == ".*")
                    {
                        convertedSelectors.Add(new AllTestsSelector());
                    }
                    else if (regex.EndsWith(@"\..*"))
                    {
                        convertedSelectors.Add(new FixtureTestSelector { FixtureName = regex.Substring(0, regex.Length - 3).Replace(@"\", "") });
                    }
                    else
                    {
                        convertedSelectors.Add(selector);
                    }
                }
                else
                {
                    convertedSelectors.Add(selector);
                }
            }

            return convertedSelectors.ToArray();
        }

        /// <summary>
        /// Chooses the selector type by matching the element name to the class name that each type
        /// writes in SerializeToXml. Any other name throws.
        /// </summary>
        private static ITestSelector deserializeTestSelector(XElement element)
        {
            if (element.Name == typeof(NamedTestSelector).Name)
            {
                return NamedTestSelector.DeserializeFromXml(element);
            }

            if (element.Name == typeof(FixtureTestSelector).Name)
            {
                return FixtureTestSelector.DeserializeFromXml(element);
            }

            if (element.Name == typeof(RegexTestSelector).Name)
            {
                return RegexTestSelector.DeserializeFromXml(element);
            }

            if (element.Name == typeof(AllTestsSelector).Name)
            {
                return AllTestsSelector.DeserializeFromXml(element);
            }

            if (element.Name == typeof(StartsWithTestSelector).Name)
            {
                return StartsWithTestSelector.DeserializeFromXml(element);
            }

            if (element.Name == typeof(NamespaceTestSelector).Name)
            {
                return NamespaceTestSelector.DeserializeFromXml(element);
            }

            throw new SerializationException("Unknown test selector: " + element.Name);
        }
    }
}
