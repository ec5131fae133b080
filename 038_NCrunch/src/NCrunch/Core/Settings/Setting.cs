/*
 * Defines the common shape of a setting and a generic base class that stores its identity, kind
 * flags, change handler and typed default. ParseSettingValue turns stored text into an object of
 * the subclass's ValueType, or of its element or dictionary value type. Bad text is reported
 * through GlobalErrorManager rather than thrown. Settings compare and hash by Id alone.
 */
using System;
using System.Reflection;
using nCrunch.Core.GlobalErrorHandling;
using Microsoft.Win32;

namespace nCrunch.Core.Settings
{
    public interface ISetting
    {
        string Id { get; }
        string Name { get; }
        string Category { get; }
        string Description { get; }
        ISettingChangeHandler ChangeHandler { get; }
        SettingKind Kind { get; }
        SettingKind PrimaryKind { get; }
        object GetDefaultValue();
        Type ValueType { get; }
        object ParseSettingValue(string value, string settingsSource);
    }

    /// <summary>
    /// Subclasses supply only ValueType, and every other member comes from the constructor
    /// arguments.
    /// </summary>
    public abstract class Setting<TValueType> : ISetting
    {
        private readonly string _id, _name, _category, _description;
        private readonly TValueType _defaultValue;
        private readonly ISettingChangeHandler _changeHandler;
        private readonly SettingKind _kind, _primaryKind;

        public abstract Type ValueType { get; }

        public Setting(string id, string name, string category, ISettingChangeHandler changeHandler, SettingKind kind, SettingKind primaryKind, TValueType defaultValue, string description)
        {
            _id = id;
            _name = name;
            _category = category;
            _description = description;
            _changeHandler = changeHandler;
            _kind = kind;
            _primaryKind = primaryKind;
            _defaultValue = defaultValue;
        }

        /// <summary>
        /// For array or dictionary settings, one call parses a single element or value, not the
        /// whole collection.
        /// </summary>
        public object ParseSettingValue(string value, string settingsSource)
        {
            object result = null;
            var isUnknownType = false;
            Type customType;
            if (ValueType.IsArray)
                customType = ValueType.GetElementType();
            else
            {
                // For example, with Dictionary<string, int> the IDictionary`2 interface is found
                // and generic argument 1 is int, so the text is parsed as an int; a type that is
                // neither an array nor a dictionary is parsed as itself.
                var dictionaryType = ValueType.GetInterface("System.Collections.Generic.IDictionary`2");
                customType = dictionaryType != null ? ValueType.GetGenericArguments()[1] : ValueType;
            }

            try
            {
                // Enum names match case-insensitively, so "debug" parses to a member named Debug.
                if (customType == typeof (int))
                    result = Int32.Parse(value);
                else if (customType == typeof(uint))
                    result = UInt32.Parse(value);
                else if (customType == typeof (long))
                    result = Int64.Parse(value);
                else if (customType == typeof(ulong))
                    result = UInt64.Parse(value);
                else if (customType == typeof (bool))
                    result = Boolean.Parse(value);
                else if (customType == typeof (string))
                    result = value;
                else if (customType.IsEnum)
                    result = Enum.Parse(customType, value, true);
                else
                {
                    // Any other type must expose a public static Parse(string), which is invoked
                    // with a null target because it is static; its result is returned as is.
                    var method = customType.GetMethod("Parse", BindingFlags.Static | BindingFlags.Public, null, new[] {typeof (string)}, null);
                    if (method != null)
                        result = method.Invoke(null, new object[] {value});
                    else
                        isUnknownType = true;
                }
            }
            catch // Bad config file!
            {
                // Any exception from the parsers, including one thrown inside a reflected Parse,
                // ends up here: the problem is reported through GlobalErrorManager and null is
                // returned in place of the exception.
                GlobalErrorManager.TryAddError("Unable to decode setting \"" + Name + "\"", "The setting \"" + Name + "\" could not be parsed as it's value was saved incorrectly. " +
                                                                                            "The default value will be used instead. Check for recent changes to the file " + settingsSource + " and consider removing or fixing errors if this message persists.");
                result = null;
            }

            // This check sits outside the try, so an unsupported type throws to the caller instead
            // of being reported as a bad config value.
            if (isUnknownType)
                throw new Exception("Unknown setting type " + customType.FullName);

            return result;
        }

        public string Id
        {
            get { return _id; }
        }

        public string Name
        {
            get { return _name; }
        }

        public string Category
        {
            get { return _category; }
        }

        public string Description
        {
            get { return _description; }
        }

        public TValueType DefaultValue
        {
            get { return _defaultValue; }
        }

        public ISettingChangeHandler ChangeHandler
        {
            get { return _changeHandler; }
        }

        public SettingKind Kind
        {
            get { return _kind; }
        }

        public SettingKind PrimaryKind
        {
            get { return _primaryKind; }
        }

        /// <summary>
        /// Boxes the typed default for callers that hold only an ISetting.
        /// </summary>
        public object GetDefaultValue()
        {
            return DefaultValue;
        }

        public override string ToString()
        {
            return Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Any ISetting with the same Id is equal, whatever its value type, which matches
        /// GetHashCode using only Id.
        /// </summary>
        public override bool Equals(object obj)
        {
            var setting = obj as ISetting;

            if (setting == null)
                return false;

            return setting.Id == Id;
        }
    }
}
