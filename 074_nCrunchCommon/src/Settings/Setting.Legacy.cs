/*
 * Base for typed settings: holds identity and descriptive fields and converts values to and from
 * their stored strings. Arrays become ';'-separated lists and dictionaries become key=value pairs
 * joined by ';'. Backslash escapes let separators inside values survive. Parsing reverses this and
 * turns each piece into a typed value through parseScalarSettingValueString. Subclasses supply
 * ValueType, which decides every branch, and equality goes by Id alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using nCrunch.Common.Containers;

namespace nCrunch.Common.Settings
{
    [Serializable]
    public abstract class Setting<TValueType> : ISetting
    {
        /// <summary>
        /// Decides every conversion branch; the typed subclasses return typeof(TValueType).
        /// </summary>
        public abstract Type ValueType { get; }

        public Setting(string id, string name, string category, ISettingChangeHandler changeHandler, SettingKind kind, SettingKind primaryKind, TValueType defaultValue, string description)
        {
            Id = id;
            Name = name;
            Category = category;
            Description = description;
            ChangeHandler = changeHandler;
            Kind = kind;
            PrimaryKind = primaryKind;
            DefaultValue = defaultValue;
        }

        #region ISetting Members

        public string Id { get; }
        public string Name { get; }
        public string Category { get; }
        public string Description { get; }
        public TValueType DefaultValue { get; }
        public ISettingChangeHandler ChangeHandler { get; }
        public SettingKind Kind { get; }
        public SettingKind PrimaryKind { get; }
        public object GetDefaultValue() => DefaultValue;

        /// <summary>
        /// Null passes through as null. A string array {"a;b", "c"} becomes a\;b;c, and
        /// ParseSettingValueString turns that back into the same two items.
        /// </summary>
        public string ConvertSettingValueToString(object settingValue)
        {
            if (settingValue == null)
                return null;

            // Elements are converted with their own ToString and passed with ';' to JoinAsStrings;
            // parsing splits back only on unescaped ';'.
            if (ValueType.IsArray)
                return ((IEnumerable)settingValue)
                    .Cast<object>()
                    .Select(arrayValue => escapeArrayValue(arrayValue.ToString()))
                    .JoinAsStrings(";");

            // Matched by the non-generic IDictionary interface name; each pair is written as
            // key=value, with backslash, ';' and '=' escaped in both parts.
            if (ValueType.GetInterface("IDictionary") != null)
            {
                var dictionaryValue = (IDictionary)settingValue;
                var serialization = new StringBuilder();
                var entries = dictionaryValue.GetEnumerator();

                var isFirst = true;
                while (entries.MoveNext())
                {
                    if (isFirst)
                        isFirst = false;
                    else
                        serialization.Append(';');

                    var entry = (DictionaryEntry)entries.Current;
                    serialization.Append(escapeDictionaryEntry(entry.Key.ToString(), entry.Value.ToString()));
                }

                return serialization.ToString();
            }

            return settingValue.ToString();
        }

        private string escapeArrayValue(string arrayValue)
        {
            // Backslashes are doubled first so the ones added before ';' aren't doubled again.
            return arrayValue.Replace("\\", "\\\\").Replace(";", "\\;");
        }

        private string escapeDictionaryEntry(string key, string value)
        {
            return key.Replace("\\", "\\\\").Replace(";", "\\;").Replace("=", "\\=") + "=" + value.Replace("\\", "\\\\").Replace(";", "\\;").Replace("=", "\\=");
        }

        /// <summary>
        /// Null gives null; an empty string gives an empty array rather than one empty element.
        /// </summary>
        public object ParseSettingValueString(string value)
        {
            if (value == null)
                return null;

            if (ValueType.IsArray)
            {
                var elementType = ValueType.GetElementType();
                var components = (value.Length == 0) ? new List<string>() : splitArrayValues(value);
                var array = Array.CreateInstance(elementType, components.Count);
                for (var i = 0; i < components.Count; i++)
                    array.SetValue(parseScalarSettingValueString(elementType, components[i]), i);
                return array;
            }

            if (ValueType.GetInterface("IDictionary") != null)
                return createDictionary(value);

            return parseScalarSettingValueString(ValueType, value);
        }

        /// <summary>
        /// Splits on unescaped ';', turning \; into ; and \\ into a single backslash; a backslash
        /// before any other character is kept as written. The last piece is always added, so a
        /// trailing ';' yields a final empty item: "a;" gives "a" and "".
        /// </summary>
        private List<string> splitArrayValues(string allValues)
        {
            var components = new List<string>();

            var stringBuilder = new StringBuilder();

            for (var i = 0; i < allValues.Length; i++)
            {
                var character = allValues[i];
                var nextCharacter = (i < (allValues.Length - 1)) ? allValues[i + 1] : '\0';

                var escapedSemiColon = character == '\\' && nextCharacter == ';';

                if (character == ';')
                {
                    components.Add(stringBuilder.ToString());
                    stringBuilder.Length = 0;
                }
                else if (escapedSemiColon)
                {
                    stringBuilder.Append(";");
                    i++;
                }
                else if (character == '\\' && nextCharacter == '\\')
                {
                    stringBuilder.Append(character);
                    i++;
                }
                else
                {
                    stringBuilder.Append(character);
                }
            }

            components.Add(stringBuilder.ToString());

            return components;
        }

        /// <summary>
        /// Needs a generic dictionary type with a parameterless constructor. Text gathers in value
        /// until '=' moves it to key, and ';' commits the pair: x=1;y\=z=2 yields x→1 and "y=z"→2.
        /// A piece with no '=' gets an empty key, and a repeated key makes Add throw.
        /// </summary>
        private IDictionary createDictionary(string allValues)
        {
            var genericArguments = ValueType.GetGenericArguments();
            var keyType = genericArguments[0];
            var valueType = genericArguments[1];

            var dictionary = (IDictionary)Activator.CreateInstance(ValueType);

            var key = string.Empty;
            var value = new StringBuilder();

            for (var i = 0; i < allValues.Length; i++)
            {
                var character = allValues[i];
                var nextCharacter = (i < (allValues.Length - 1)) ? allValues[i + 1] : '\0';

                var escapedSemiColon = character == '\\' && nextCharacter == ';';
                var escapedEqualSign = character == '\\' && nextCharacter == '=';

                if (character == ';')
                {
                    dictionary.Add(parseScalarSettingValueString(keyType, key), parseScalarSettingValueString(valueType, value.ToString()));
                    key = string.Empty;
                    value.Length = 0;
                }
                else if (character == '=')
                {
                    key = value.ToString();
                    value.Length = 0;
                }
                else if (escapedSemiColon)
                {
                    value.Append(";");
                    i++;
                }
                else if (escapedEqualSign)
                {
                    value.Append("=");
                    i++;
                }
                else if (character == '\\' && nextCharacter == '\\')
                {
                    value.Append(character);
                    i++;
                }
                else
                {
                    value.Append(character);
                }
            }

            // Commits the last pair. An empty input gives an empty dictionary.
            if (allValues.Length > 0)
                dictionary.Add(parseScalarSettingValueString(keyType, key), parseScalarSettingValueString(valueType, value.ToString()));

            return dictionary;
        }

        /// <summary>
        /// Parses one item as the array element type, or the dictionary value type (second generic
        /// argument), or else ValueType itself.
        /// </summary>
        public object ParseScalarSettingValueString(string value)
        {
            Type settingValueType;

            if (ValueType.IsArray)
                settingValueType = ValueType.GetElementType();
            else if (ValueType.GetInterface("IDictionary") != null)
                settingValueType = ValueType.GetGenericArguments()[1];
            else
                settingValueType = ValueType;

            return parseScalarSettingValueString(settingValueType, value);
        }

        /// <summary>
        /// Handles the integer types, bool, string and enums, with enum names matched ignoring
        /// case. Any other type needs a public static FromString method taking the string. Any
        /// exception while parsing becomes SettingParseException, while a type with no way to parse
        /// throws a plain Exception from outside the try.
        /// </summary>
        private object parseScalarSettingValueString(Type settingValueType, string value)
        {
            try
            {
                if (settingValueType == typeof(short))
                    return Int16.Parse(value);
                if (settingValueType == typeof(ushort))
                    return UInt16.Parse(value);
                if (settingValueType == typeof(int))
                    return Int32.Parse(value);
                if (settingValueType == typeof(uint))
                    return UInt32.Parse(value);
                if (settingValueType == typeof(long))
                    return Int64.Parse(value);
                if (settingValueType == typeof(ulong))
                    return UInt64.Parse(value);
                if (settingValueType == typeof(bool))
                    return Boolean.Parse(value);
                if (settingValueType == typeof(string))
                    return value;
                if (ExecutionPlatform.IsEnum(settingValueType))
                    return Enum.Parse(settingValueType, value, true);

                var parseMethod = settingValueType.GetMethod("FromString", BindingFlags.Public | BindingFlags.Static);

                if (parseMethod != null)
                    return parseMethod.Invoke(null, new[] { value });
            }
            catch
            {
                throw new SettingParseException();
            }

            throw new Exception("Unknown setting data type with no custom parse method: " + settingValueType.FullName);
        }

        #endregion

        #region Object Overrides

        public override string ToString() => Id;

        /// <summary>
        /// Hash and equality both use Id only, so any ISetting with the same Id compares equal
        /// whatever its value type.
        /// </summary>
        public override int GetHashCode() => Id.GetHashCode();

        public override bool Equals(object obj)
        {
            var settingObj = obj as ISetting;

            if (settingObj == null)
                return false;

            return settingObj.Id == Id;
        }

        #endregion
    }
}
