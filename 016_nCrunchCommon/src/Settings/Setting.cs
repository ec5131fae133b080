/*
 * Base for typed settings that turns a value into a stored string and back. The subclass's
 * ValueType picks the shape: arrays join escaped elements with ';', dictionaries join escaped
 * key=value pairs with ';', and other values use ToString. Parsing reverses this and converts each
 * piece through parseScalarSettingValueString. Equality and hashing use Id alone.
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
	/// <summary>
	/// Raised when a scalar parse fails; the underlying exception is not kept.
	/// </summary>
	public class SettingParseException : Exception
	{
	}
	
	[Serializable]
	public abstract class Setting<TValueType> : ISetting
	{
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

		/// <summary>
		/// A null value gives null.
		/// </summary>
		public string ConvertSettingValueToString(object settingValue)
		{
			if (settingValue == null)
			{
				return null;
			}

			if (ValueType.IsArray)
			{
				// E.g. {"a;b", "c"} becomes a\;b;c.
				return ((IEnumerable) settingValue).Cast<object>()
					.Select(arrayValue => escapeArrayValue(arrayValue.ToString()))
					.JoinAsStrings(";");
			}
			else if (ValueType.GetInterface("IDictionary") != null)
			{
				var dictionary = (IDictionary) settingValue;
				var stringBuilder = new StringBuilder();

				// The first flag puts ';' only between entries, so an empty dictionary gives an
				// empty string.
				var enumerator = dictionary.GetEnumerator();
				var first = true;
				while (enumerator.MoveNext())
				{
					if (first)
					{
						first = false;
					}
					else
					{
						stringBuilder.Append(';');
					}

					var entry = (DictionaryEntry) enumerator.Current;
					stringBuilder.Append(escapeDictionaryEntry(entry.Key.ToString(), entry.Value.ToString()));
				}

				return stringBuilder.ToString();
			}
			else
			{
				return settingValue.ToString();
			}
		}

		private string escapeArrayValue(string arrayValue)
		{
			// Backslashes are doubled before ';' is escaped, so the added escape is not doubled
			// again: a\b;c becomes a\\b\;c.
			return arrayValue.Replace(@"\", @"\\").Replace(";", @"\;");
		}

		private string escapeDictionaryEntry(string key, string value)
		{
			// Because '=' is escaped too, key x=1 and value y give x\=1=y, which leaves the first
			// unescaped '=' as the separator.
			return key.Replace(@"\", @"\\").Replace(";", @"\;").Replace("=", @"\=") + '=' +
			       value.Replace(@"\", @"\\").Replace(";", @"\;").Replace("=", @"\=");
		}

		public object ParseSettingValueString(string value)
		{
			if (value == null)
			{
				return null;
			}

			if (ValueType.IsArray)
			{
				var elementType = ValueType.GetElementType();

				// An empty string yields an empty array. splitArrayValues on its own would return
				// one empty element, because it always adds the last segment.
				var splitValues = value.Length == 0 ? new List<string>() : splitArrayValues(value);
				var array = Array.CreateInstance(elementType, splitValues.Count);

				for (var i = 0; i < splitValues.Count; i++)
				{
					array.SetValue(parseScalarSettingValueString(elementType, splitValues[i]), i);
				}

				return array;
			}
			else if (ValueType.GetInterface("IDictionary") != null)
			{
				return createDictionary(value);
			}
			else
			{
				return parseScalarSettingValueString(ValueType, value);
			}
		}

		/// <summary>
		/// An unescaped ';' ends a segment, \; adds ';', \\ adds one backslash, and any other
		/// backslash, including a trailing one, is kept. E.g. a\;b;c\\d gives [a;b, c\d]. A
		/// trailing ';' adds an empty last element.
		/// </summary>
		private List<string> splitArrayValues(string allValues)
		{
			var values = new List<string>();
			var non = new StringBuilder();

			for (var i = 0; i < allValues.Length; i++)
			{
				var c = allValues[i];
				var nextC = i < allValues.Length - 1 ? allValues[i + 1] : '\0';
				var escapedChar = c == '\\' && nextC == ';';
				if (c == ';')
				{
					values.Add(non.ToString());
					non.Length = 0;
				}
				else if (escapedChar)
				{
					non.Append(";");
					i++;
				}
				else if (c == '\\' && nextC == '\\')
				{
					non.Append(c);
					i++;
				}
				else
				{
					non.Append(c);
				}
			}

			values.Add(non.ToString());

			return values;
		}

		/// <summary>
		/// Builds ValueType with its parameterless constructor and parses with its two generic
		/// arguments. An unescaped '=' moves the buffer into key and an unescaped ';' adds the
		/// pair, so a=1;b=2 as Dictionary&lt;string,int&gt; gives {a:1, b:2}. A segment without '='
		/// gets an empty-string key.
		/// </summary>
		private IDictionary createDictionary(string allValues)
		{
			var argumentTypes = ValueType.GetGenericArguments();
			var keyType = argumentTypes[0];
			var valueType = argumentTypes[1];
			var dictionary = (IDictionary)Activator.CreateInstance(ValueType);

			// Without this return, the final Add would insert a pair parsed from two empty
			// strings.
			if (allValues.Length == 0)
			{
				return dictionary;
			}

			var key = string.Empty;
			var non = new StringBuilder();
			for (var i = 0; i < allValues.Length; i++)
			{
				var c = allValues[i];
				var nextC = i < allValues.Length - 1 ? allValues[i + 1] : '\0';
				var escapedSeparator = c == '\\' && nextC == ';';
				var escapedEquals = c == '\\' && nextC == '=';
				if (c == ';')
				{
					dictionary.Add(parseScalarSettingValueString(keyType, key), parseScalarSettingValueString(valueType, non.ToString()));
					key = string.Empty;
					non.Length = 0;
				}
				else if (c == '=')
				{
					key = non.ToString();
					non.Length = 0;
				}
				else if (escapedSeparator)
				{
					non.Append(";");
					i++;
				}
				else if (escapedEquals)
				{
					non.Append("=");
					i++;
				}
				else if (c == '\\' && nextC == '\\')
				{
					non.Append(c);
					i++;
				}
				else
				{
					non.Append(c);
				}
			}

			dictionary.Add(parseScalarSettingValueString(keyType, key), parseScalarSettingValueString(valueType, non.ToString()));
			return dictionary;
		}

		/// <summary>
		/// Parses one element: the array element type, the dictionary's value type, or ValueType
		/// itself.
		/// </summary>
		public object ParseScalarSettingValueString(string value)
		{
			Type settingValueType;

			if (ValueType.IsArray)
			{
				settingValueType = ValueType.GetElementType();
			}
			else if (ValueType.GetInterface("IDictionary") != null)
			{
				settingValueType = ValueType.GetGenericArguments()[1];
			}
			else
			{
				settingValueType = ValueType;
			}

			return parseScalarSettingValueString(settingValueType, value);
		}

		/// <summary>
		/// Tries the listed primitives, then enums by case-insensitive name, then a public static
		/// FromString on the type. Any exception from these, such as a malformed number, becomes
		/// SettingParseException.
		/// </summary>
		private object parseScalarSettingValueString(Type settingValueType, string value)
		{
			try
			{
				if (settingValueType == typeof(short))
				{
					return short.Parse(value);
				}

				if (settingValueType == typeof(ushort))
				{
					return ushort.Parse(value);
				}

				if (settingValueType == typeof(int))
				{
					return int.Parse(value);
				}

				if (settingValueType == typeof(uint))
				{
					return uint.Parse(value);
				}

				if (settingValueType == typeof(long))
				{
					return long.Parse(value);
				}

				if (settingValueType == typeof(ulong))
				{
					return ulong.Parse(value);
				}

				if (settingValueType == typeof(bool))
				{
					return bool.Parse(value);
				}

				if (settingValueType == typeof(string))
				{
					return value;
				}

				if (ExecutionPlatform.IsEnum(settingValueType))
				{
					return Enum.Parse(settingValueType, value, true);
				}

				var parseMethod = settingValueType.GetMethod("FromString", BindingFlags.Static | BindingFlags.Public);
				if (parseMethod != null)
				{
					return parseMethod.Invoke(null, new object[] { value });
				}
			}
			catch
			{
				throw new SettingParseException();
			}

			// This line lies outside the try, so an unsupported type is not reported as
			// SettingParseException.
			throw new Exception("Unknown setting data type with no custom parse method: " + settingValueType.FullName);
		}

		public string Id { get; }
		public string Name { get; }
		public string Category { get; }
		public string Description { get; }
		public TValueType DefaultValue { get; }
		public ISettingChangeHandler ChangeHandler { get; }
		public SettingKind Kind { get; }
		public SettingKind PrimaryKind { get; }

		public abstract Type ValueType { get; }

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
			// Any two ISetting objects with the same Id compare equal, whatever their value types.
			return Id.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			var otherSetting = obj as ISetting;
			if (otherSetting == null)
			{
				return false;
			}

			return otherSetting.Id == Id;
		}
	}
}
