/*
 * Parses an assembly-qualified .NET type name into a type name, generic arguments (each parsed
 * recursively), an array suffix, and an assembly name with version, culture and public key token.
 * It can rebuild the string, optionally after StripSurplusTypeInfo drops the assembly details of
 * some System assemblies.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace nCrunch.Common.Serialization;

public class StructuredTypeName
{
	private List<StructuredTypeName> _subTypes;
	private string _arraySuffix;

	public StructuredTypeName(String fullTypeName)
	{
		// Bracket depth 1 opens a generic argument list or an array suffix, and depth 2 encloses
		// one generic argument.
		int bracketDepth = 0;
		StringBuilder builder = new StringBuilder(fullTypeName.Length);
		int subTypeStart = -1;

		int typeNameEnd = -1;

		for (int i = 0; i < fullTypeName.Length; i++)
		{
			if (fullTypeName[i] == '[')
			{
				bracketDepth++;
				if (bracketDepth == 1)
					typeNameEnd = i;
				else if (bracketDepth == 2)
					subTypeStart = i;
			}
			else
			{
				if (fullTypeName[i] == ']')
				{
					if (bracketDepth == 2)
					{
						if (_subTypes == null)
							_subTypes = new List<StructuredTypeName>(4);

						// Each depth-2 group, such as "System.Int32, mscorlib", becomes its own
						// parsed name.
						_subTypes.Add(new StructuredTypeName(fullTypeName.Substring(subTypeStart + 1, i - subTypeStart - 1)));
					}
					else if (bracketDepth == 1 && _subTypes == null)
					{
						// A depth-1 group before any generic arguments, such as "[]" in
						// "System.Int32[]", stays in the text of the type name.
						builder.Append(fullTypeName.Substring(typeNameEnd, i - typeNameEnd + 1));
					}
					else if (bracketDepth == 1 && subTypeStart < typeNameEnd)
					{
						// A depth-1 group after the generic argument list is an array suffix of
						// the generic type.
						_arraySuffix += fullTypeName.Substring(typeNameEnd, i - typeNameEnd + 1);
					}

					bracketDepth--;
				}
				else
				{
					// Only depth-0 text is kept, so for "List`1[[System.Int32, mscorlib]],
					// mscorlib" the builder holds "List`1, mscorlib".
					if (bracketDepth == 0)
						builder.Append(fullTypeName[i]);
				}
			}
		}

		string typeName = builder.ToString();

		// type name now contains the type name and assembly name
		this.Version = readField("version=", typeName);
		this.Culture = readField("culture=", typeName);
		this.PublicKeyToken = readField("publickeytoken=", typeName);

		int commaIndex = typeName.IndexOf(',');
		if (commaIndex < 0)
			commaIndex = typeName.Length;

		// The comma position comes from the stripped text but is applied to the full name; this
		// works because the text before the first bracket is the same in both, so "List`1" comes
		// out either way.
		this.TypeName = fullTypeName.Substring(0, commaIndex);
		if (commaIndex < typeName.Length)
		{
			// The assembly name runs from just after ", " to the next comma. With no second comma,
			// as in "X, Asm", AssemblyName stays null.
			int assemblyNameEnd = typeName.IndexOf(',', commaIndex + 1);
			if (assemblyNameEnd >= 0)
				this.AssemblyName = typeName.Substring(commaIndex + 2, assemblyNameEnd - commaIndex - 2);
		}
	}

	private string readField(string fieldName, string str)
	{
		int fieldStart = str.IndexOf(fieldName, StringComparison.OrdinalIgnoreCase);
		if (fieldStart < 0)
			return null;

		int fieldEnd = str.IndexOf(',', fieldStart);
		if (fieldEnd < 0)
			fieldEnd = str.Length;

		int valueStart = fieldStart + fieldName.Length;

		return str.Substring(valueStart, fieldEnd - valueStart);
	}

	public string Version { get; private set; }

	public string PublicKeyToken { get; private set; }

	public string Culture { get; private set; }

	public string AssemblyName { get; private set; }

	public string TypeName { get; private set; }

	public List<StructuredTypeName> SubTypes { get { return this._subTypes ?? Empty<StructuredTypeName>.List; } }

	public void StripSurplusTypeInfo()
	{
		if (this.AssemblyName != null && this.AssemblyName.StartsWith("System.", StringComparison.OrdinalIgnoreCase))
		{
			if ((this.Version != null && !this.Version.StartsWith("4.")))
			{
				this.AssemblyName = null;
				this.Version = null;
				this.Culture = null;
				this.PublicKeyToken = null;
			}
		}
			

		foreach (var subType in this.SubTypes)
			subType.StripSurplusTypeInfo();
	}

	public override string ToString()
	{
		StringBuilder builder = new StringBuilder(300);
		this.BuildString(builder);
		return builder.ToString();
	}

	/// <summary>
	/// Writes Name[[arg],[arg]] plus any array suffix, then the assembly, version, culture and
	/// token parts in that order. It stops at the first part that is null.
	/// </summary>
	public void BuildString(StringBuilder sb)
	{
		sb.Append(this.TypeName);
	
		int subTypeCount = this.SubTypes.Count;
		if (subTypeCount > 0)
		{
			sb.Append("[");
			for (int i = 0; i < subTypeCount; i++)
			{
				if (i > 0)
					sb.Append(",");

				sb.Append("[");
				this.SubTypes[i].BuildString(sb);
				sb.Append("]");
			}

			sb.Append("]");
		}

		sb.Append(this._arraySuffix);

		if (this.AssemblyName == null)
			return;

		sb.Append(", ");
		sb.Append(this.AssemblyName);

		if (this.Version == null)
			return;

		sb.Append(", Version=");
		sb.Append(this.Version);

		if (this.Culture == null)
			return;

		sb.Append(", Culture=");
		sb.Append(this.Culture);

		if (this.PublicKeyToken == null)
			return;

		sb.Append(", PublicKeyToken=");
		sb.Append(this.PublicKeyToken);
	}
}
