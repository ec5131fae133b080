/*
 * Parses an assembly-qualified type name into its bare type name, assembly name, version, culture,
 * public key token, generic arguments and array suffix, and can write it back out in the same
 * layout. Generic arguments are parsed recursively into child instances, so StripSurplusTypeInfo
 * and BuildString recurse through them as well.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace nCrunch.Common.Serialization
{
	public class StructuredTypeName
    {
        private List<StructuredTypeName> _subTypes;
        /// <summary>
        /// Holds the array brackets that follow a generic argument list, such as "[]", and is null
        /// when there are none.
        /// </summary>
        private string _arraySuffix;

        public StructuredTypeName(string fullTypeName)
        {
            // A single pass tracks bracket depth. Text at depth 0 is kept, depth-2 groups become
            // generic arguments, and depth-1 groups without arguments are array brackets. For
            // "G`1[[A, X]][], Y, Version=V" this gives one sub-type "A, X", an array suffix of
            // "[]" and a stripped name of "G`1, Y, Version=V".
            int depth = 0;
            StringBuilder actualName = new StringBuilder(fullTypeName.Length);
            int subTypeStart = -1;
            int subTypeInstanceStart = -1;

            for (int index = 0; index < fullTypeName.Length; index++)
            {
                if (fullTypeName[index] == '[')
                {
                    depth++;
                    if (depth == 1)
                        subTypeInstanceStart = index;

                    if (depth == 2)
                        subTypeStart = index;
                }
                else if (fullTypeName[index] == ']')
                {
                    if (depth == 2)
                    {
                        if (_subTypes == null)
                            _subTypes = new List<StructuredTypeName>(4);

                        _subTypes.Add(new StructuredTypeName(fullTypeName.Substring(subTypeStart + 1, index - subTypeStart - 1)));
                    }
                    else if (depth == 1 && _subTypes == null)
                    {
                        // When no generic arguments have been seen yet, a depth-1 group such as
                        // "[]" or "[,]" stays part of the plain name, so "A[], X" keeps the
                        // TypeName "A[]".
                        actualName.Append(fullTypeName.Substring(subTypeInstanceStart, index - subTypeInstanceStart + 1));
                    }
                    else if (depth == 1 && subTypeStart < subTypeInstanceStart)
                    {
                        // A depth-1 group without generic arguments that follows the generic
                        // argument list is an array suffix of the generic type.
                        _arraySuffix += fullTypeName.Substring(subTypeInstanceStart, index - subTypeInstanceStart + 1);
                    }

                    depth--;
                }
                else if(depth == 0)
                {
                    actualName.Append(fullTypeName[index]);
                }
            }

            string strippedName = actualName.ToString();
            // These fields are searched in the stripped name only, so a generic argument's own
            // version or culture is not picked up here.
            Version = readField("version=", strippedName);
            Culture = readField("culture=", strippedName);
            PublicKeyToken = readField("publickeytoken=", strippedName);

            int firstCommaLocation = strippedName.IndexOf(',');
            if (firstCommaLocation < 0)
                firstCommaLocation = strippedName.Length;

            // The first comma is located in the stripped name, where bracket contents are gone, so
            // commas inside generic arguments are skipped. The text before the first bracket is
            // the same in both strings.
            TypeName = fullTypeName.Substring(0, firstCommaLocation);
            if (firstCommaLocation < strippedName.Length)
            {
                int nextCommaLocation = strippedName.IndexOf(',', firstCommaLocation + 1);
                if (nextCommaLocation >= 0)
                    AssemblyName = strippedName.Substring(firstCommaLocation + 2, nextCommaLocation - firstCommaLocation - 2);
            }
        }

        /// <summary>
        /// Finds fieldName case-insensitively and returns the text after it up to the next comma or
        /// the end of the string. For "Y, Version=V, Culture=c" and "version=" it returns "V"; it
        /// returns null when the field is absent.
        /// </summary>
        private string readField(string fieldName, string str)
        {
            int startIndex = str.IndexOf(fieldName, StringComparison.OrdinalIgnoreCase);
            if (startIndex < 0)
                return null;

            int endIndex = str.IndexOf(',', startIndex);
            if (endIndex < 0)
                endIndex = str.Length;

            int valueStartIndex = startIndex + fieldName.Length;
            return str.Substring(valueStartIndex, endIndex - valueStartIndex);
        }

        public string Version { get; private set; }
        public string PublicKeyToken { get; private set; }
        public string Culture { get; private set; }
        public string AssemblyName { get; private set; }
	    public string TypeName { get; private set; }
        public List<StructuredTypeName> SubTypes => _subTypes ?? Empty<StructuredTypeName>.List;

        /// <summary>
        /// Clears the assembly name, version, culture and token when the assembly starts with
        /// "System." and the version does not start with "4.", then does the same for every generic
        /// argument. Names without a version are left unchanged.
        /// </summary>
        public void StripSurplusTypeInfo()
        {
            if (AssemblyName != null &&
                AssemblyName.StartsWith("System.", StringComparison.OrdinalIgnoreCase) &&
                Version != null &&
                Version.StartsWith("4.") == false)
            {
                AssemblyName = null;
                Version = null;
                Culture = null;
                PublicKeyToken = null;
            }

            foreach (StructuredTypeName subType in SubTypes)
                subType.StripSurplusTypeInfo();
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(300);
            BuildString(sb);
            return sb.ToString();
        }

        /// <summary>
        /// Appends the name, then generic arguments as "[[A],[B]]", then the array suffix, then the
        /// assembly parts. The assembly parts stop at the first null, so a token is only written
        /// when the name, version and culture are all present.
        /// </summary>
        public void BuildString(StringBuilder sb)
        {
            sb.Append(TypeName);

            if (SubTypes.Count > 0)
            {
                sb.Append("[");
                for (int subTypeIndex = 0; subTypeIndex < SubTypes.Count; subTypeIndex++)
                {
                    if (subTypeIndex > 0)
                        sb.Append(",");

                    sb.Append("[");
                    SubTypes[subTypeIndex].BuildString(sb);
                    sb.Append("]");
                }

                sb.Append("]");
            }

            sb.Append(_arraySuffix);

            if (AssemblyName == null)
                return;

            sb.Append(", ");
            sb.Append(AssemblyName);

            if (Version == null)
                return;

            sb.Append(", Version=");
            sb.Append(Version);

            if (Culture == null)
                return;

            sb.Append(", Culture=");
            sb.Append(Culture);

            if (PublicKeyToken == null)
                return;

            sb.Append(", PublicKeyToken=");
            sb.Append(PublicKeyToken);
        }
    }
}
