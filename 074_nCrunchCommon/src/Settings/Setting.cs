/*
 * Base class for typed settings: it holds identifying metadata and a default value, and converts
 * values to and from one string. Arrays are joined with ';' and dictionaries become key=value
 * pairs joined with ';', with backslashes escaping the separators. Parsing reverses this element
 * by element through a scalar parser that handles the integer types, bool, string, enums and any
 * type with a public static FromString. Equality and hashing use Id alone, so two settings with
 * the same Id compare equal.
 */
using nCrunch.Common.Containers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace nCrunch.Common.Settings
{
	[Serializable]
	public abstract class Setting<TValueType> : ISetting
	{
		/// <summary>
		/// The runtime type that the conversion methods use to choose array, dictionary or scalar
		/// handling.
		/// </summary>
		public abstract Type ValueType { get; }

		#region Constructors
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
		#endregion

		#region Custom Data Serialization
		/// <summary>
		/// Example: an int[] of {1, 2} becomes "1;2". A null value yields null, not an empty
		/// string.
		/// </summary>
		public string ConvertSettingValueToString(object settingValue)
		{
			if (settingValue == null)
				return null;

			if (ValueType.IsArray)
				return ((IEnumerable)settingValue).Cast<object>().Select(arrayValue => escapeArrayValue(arrayValue.ToString())).JoinAsStrings(";");

			// Dictionaries are detected by looking up the non-generic IDictionary interface by
			// name.
			if (ValueType.GetInterface("IDictionary") != null)
			{
				IDictionary dictionary = (IDictionary)settingValue;
				var builder = new System.Text.StringBuilder();

				var enumerator = dictionary.GetEnumerator();
				// Tracks the first entry so that ';' is written only between entries.
				var empty = true;
				while (enumerator.MoveNext())
				{
					if (empty)
						empty = false;
					else builder.Append(';');

					var entry = (DictionaryEntry)enumerator.Current;
					builder.Append(escapeDictionaryEntry(entry.Key.ToString(), entry.Value.ToString()));
				}

				return builder.ToString();
			}

			return settingValue.ToString();
		}

		private string escapeArrayValue(string arrayValue)
		{
			// Backslashes are doubled before ';' is escaped, so the backslashes added for ';' are
			// not doubled again. For example, "a;b" becomes "a\;b".
			return (arrayValue.Replace("\\", "\\\\").Replace(";", "\\;"));
		}

		private string escapeDictionaryEntry(string key, string value)
		{
			// '=' is also escaped so the parser can find the single unescaped '=' that separates
			// the key from the value.
			return (key.Replace("\\", "\\\\").Replace(";", "\\;").Replace("=", "\\=") +
				"=" +
 				value.Replace("\\", "\\\\").Replace(";", "\\;").Replace("=", "\\="));
		}

		public object ParseSettingValueString(string value)
		{
			if (value == null)
				return null;

			if (ValueType.IsArray)
			{
				var entryType = ValueType.GetElementType();

				// An empty string gives an empty array, whereas splitArrayValues on "" would
				// return one empty element.
				var entries = value.Length == 0 ? new List<string>() : splitArrayValues(value);
				var values = Array.CreateInstance(entryType, entries.Count);
				for (int i = 0; i < entries.Count; i++)
					values.SetValue(parseScalarSettingValueString(entryType, entries[i]), i);
				return values;
			}

			if (ValueType.GetInterface("IDictionary") != null)
				return createDictionary(value);

			return parseScalarSettingValueString(ValueType, value);
		}

		/// <summary>
		/// Scans left to right. An unescaped ';' closes the current element, "\;" adds a literal
		/// ';' and "\\" adds one backslash, skipping the second character. A backslash before any
		/// other character is kept. Example: "a\;b;c" gives ["a;b", "c"]. The final element is
		/// always added, so a trailing ';' produces an empty last element.
		/// </summary>
		private List<string> splitArrayValues(string allValues)
		{
			var values = new List<string>();
			var builder = new System.Text.StringBuilder();

			for (int i = 0; i < allValues.Length; i++)
			{
				var character = allValues[i];
				var nextCharacter = i < allValues.Length - 1 ? allValues[i + 1] : '\0';

				var isEscaped = character == '\\' && nextCharacter == ';';

				if (character == ';')
				{
					values.Add(builder.ToString());
					builder.Length = 0;
				}
				else if (isEscaped)
				{
					builder.Append(";");
					i++;
				}
				else if (character == '\\' && nextCharacter == '\\')
				{
					builder.Append(character);
					i++;
				}
				else builder.Append(character);
			}

			values.Add(builder.ToString());

			return values;
		}

		/// <summary>
		/// Needs ValueType to have two generic arguments, key then value, and a parameterless
		/// constructor. Example: "x=1;y=2" gives the entries x→1 and y→2.
		/// </summary>
		private IDictionary createDictionary(string allValues)
		{
			var entryType = ValueType.GetGenericArguments();
			var keyType = entryType[0];
			var valueType = entryType[1];

			var dictionary = (IDictionary)Activator.CreateInstance(ValueType);

			if (allValues.Length == 0)
				return dictionary;

			// Holds the text before the latest unescaped '='. An entry without '=' gets an empty
			// key.
			var currentKey = string.Empty;
			var builder = new System.Text.StringBuilder();

			for (int i = 0; i < allValues.Length; i++)
			{
				var character = allValues[i];
				var nextCharacter = i < allValues.Length - 1 ? allValues[i + 1] : '\0';

				var isEscapedSeparator = character == '\\' && nextCharacter == ';';
				var isEscapedEquals = character == '\\' && nextCharacter == '=';

				if (character == ';')
				{
					// IDictionary.Add throws on a duplicate key, so a key repeated in the string
					// fails the parse.
					dictionary.Add(parseScalarSettingValueString(keyType, currentKey), parseScalarSettingValueString(valueType, builder.ToString()));
					currentKey = string.Empty;
					builder.Length = 0;
				}
				else if (character == '=')
				{
					// A second unescaped '=' in one entry replaces the key. For example, "a=b=c"
					// gives key "b" and value "c".
					currentKey = builder.ToString();
					builder.Length = 0;
				}
				else if (isEscapedSeparator)
				{
					builder.Append(";");
					i++;
				}
				else if (isEscapedEquals)
				{
					builder.Append("=");
					i++;
				}
				else if (character == '\\' && nextCharacter == '\\')
				{
					builder.Append(character);
					i++;
				}
				else builder.Append(character);
			}

			// The last entry has no trailing ';', so it is added after the loop. Empty input has
			// already returned, so no blank entry is added in that case.
			dictionary.Add(parseScalarSettingValueString(keyType, currentKey), parseScalarSettingValueString(valueType, builder.ToString()));

			return dictionary;
		}

		/// <summary>
		/// Parses one element using the element type for arrays, the value type (second generic
		/// argument) for dictionaries, or otherwise the setting's own type.
		/// </summary>
		public object ParseScalarSettingValueString(string value)
		{
			Type settingValueType;

			if (ValueType.IsArray)
				settingValueType = ValueType.GetElementType();
			else if (ValueType.GetInterface("IDictionary") != null)
				settingValueType = ValueType.GetGenericArguments()[1];
			else settingValueType = ValueType;

			return parseScalarSettingValueString(settingValueType, value);
		}

		/// <summary>
		/// Tries the built-in types in order, then enums (matched case-insensitively), then a
		/// public static FromString. Any exception raised while parsing becomes
		/// SettingParseException. A type that matches none of these falls through to the exception
		/// after the try block.
		/// </summary>
		private object parseScalarSettingValueString(Type settingValueType, string value)
		{
			try
			{
				if (settingValueType == typeof(short))
					return Int16.Parse(value);
				else if (settingValueType == typeof(ushort))
					return UInt16.Parse(value);
				else if (settingValueType == typeof(int))
					return Int32.Parse(value);
				else if (settingValueType == typeof(uint))
					return UInt32.Parse(value);
				else if (settingValueType == typeof(long))
					return Int64.Parse(value);
				else if (settingValueType == typeof(ulong))
					return UInt64.Parse(value);
				else if (settingValueType == typeof(bool))
					return Boolean.Parse(value);
				else if (settingValueType == typeof(string))
					return value;
				else if (ExecutionPlatform.IsEnum(settingValueType))
					return Enum.Parse(settingValueType, value, true);
				else
				{
					// FromString receives the raw string as its only argument, and its result is
					// returned as the parsed value.
					var methodInfo = settingValueType.GetMethod("FromString", BindingFlags.Public | BindingFlags.Static);
					if (methodInfo != null)
						return methodInfo.Invoke(null, new object[] { value });
				}
			}
			catch
			{
				throw new SettingParseException();
			}

			throw new Exception("Unknown setting data type with no custom parse method: " + settingValueType.FullName);
		}
		#endregion

		// SERIALIZED PROPERTIES
		#region Id
		public string Id { get; }
		#endregion
		#region Name
		public string Name { get; }
		#endregion
		#region Category
		public string Category { get; }
		#endregion
		#region Description
		public string Description { get; }
		#endregion
		#region DefaultValue
		public TValueType DefaultValue { get; }
		#endregion
		#region ChangeHandler
		public ISettingChangeHandler ChangeHandler { get; }
		#endregion
		#region Kind
		public SettingKind Kind { get; }
		#endregion
		#region PrimaryKind

		public SettingKind PrimaryKind { get; }
		#endregion

		#region GetDefaultValue
		/// <summary>
		/// Returns the typed default, boxed as object, for callers that hold the setting only as
		/// ISetting.
		/// </summary>
		public object GetDefaultValue()
		{
			return DefaultValue;
		}
		#endregion

		#region ToString
		public override string ToString()
		{
			return Id;
		}
		#endregion
		#region GetHashCode
		public override int GetHashCode()
		{
			return Id.GetHashCode();
		}
		#endregion
		#region Equals
		/// <summary>
		/// Any ISetting with the same Id counts as equal, whatever its type or kind, which is
		/// consistent with GetHashCode using Id.
		/// </summary>
		public override bool Equals(object obj)
		{
			var setting = obj as ISetting;
			if (setting == null)
				return false;
			return setting.Id == Id;
		}
		#endregion
	}
}
