/*
 * Turns CLR type names into a simplified generic form that uses angle brackets and has no arity
 * markers. Names without a backtick pass through unchanged. Names that already use angle brackets
 * only lose their arity markers. Bracketed, assembly-qualified names are parsed recursively into
 * TypeDeclaration trees and then rendered back out.
 */
using System.Collections.Generic;
using System.Text;

namespace nCrunch.TestExecution.Reflection
{
    public static class SimplifiedGenericNameBuilder
    {
        public static string BuildSimplifiedGenericNameFromTypeName(string originalTypeName)
        {
            if (!originalTypeName.Contains("`"))
                return originalTypeName;

	        if (originalTypeName.Contains("<"))
		        return buildSimplifiedGenericNameFromGenericTypeName(originalTypeName);

            // Collapsing the doubled brackets leaves one bracket pair per argument, and the parser
            // below counts those pairs.
            var typeDeclaration = new TypeDeclaration(originalTypeName
                .Replace("[[", "[")
                .Replace("]]", "]"));

            var fullName = new StringBuilder(originalTypeName.Length);
            typeDeclaration.BuildFullName(fullName);

            return fullName.ToString();
        }

	    /// <summary>
	    /// Drops each backtick and the digits that follow it. For Foo`1&lt;Bar&gt;, the backtick
	    /// sets the flag, 1 is a digit and is skipped, and &lt; clears the flag and is kept, giving
	    /// Foo&lt;Bar&gt;.
	    /// </summary>
	    private static string buildSimplifiedGenericNameFromGenericTypeName(string originalTypeName)
	    {
            var fullName = new StringBuilder(originalTypeName.Length);

            bool isGenericArityMarker = false;
            for (var i = 0; i < originalTypeName.Length; i++)
            {
                var c = originalTypeName[i];

                if (c == '`')
                    isGenericArityMarker = true;
                else if (isGenericArityMarker && !char.IsNumber(c))
                    isGenericArityMarker = false;

                if (!isGenericArityMarker)
                    fullName.Append(c);
            }

            return fullName.ToString();
	    }

	    private struct TypeDeclaration
        {
            public string Name;
            public IList<TypeDeclaration> GenericParameterTypes;

            /// <summary>
            /// Traced for Dictionary`2[A, x],[B, y]: the name ends at the backtick, giving
            /// Dictionary, and the arity digit lies outside brackets so it is skipped. The text
            /// inside each top-level bracket pair becomes one argument, parsed again so that its
            /// name stops at the comma, giving A and B. Commas and other characters outside
            /// brackets are dropped.
            /// </summary>
            public TypeDeclaration(string content)
            {
                var brackets = 0;
                Name = null;
                GenericParameterTypes = new List<TypeDeclaration>();

                var parameterContent = new StringBuilder(content.Length);

                for (var i = 0; i < content.Length; i++)
                {
                    var c = content[i];

                    if (Name == null)
                    {
                        if (c == '`' || c == ',')
                        {
                            Name = content.Substring(0, i);
                            continue;
                        }
                    }

                    if (Name != null)
                    {
                        if (c == '[')
                        {
                            brackets++;
                            // Inner brackets of nested arguments are kept so that the recursive
                            // parse still sees them.
                            if (brackets > 1)
                                parameterContent.Append('[');
                        }
                        else if (c == ']')
                        {
                            brackets--;
                            if (brackets > 0)
                                parameterContent.Append(']');
                        }
                        else
                        {
                            if (brackets >= 1)
                                parameterContent.Append(c);
                        }

                        if (brackets == 0 && parameterContent.Length > 0)
                        {
                            GenericParameterTypes.Add(new TypeDeclaration(parameterContent.ToString()));
                            parameterContent.Length = 0;
                        }

                    }
                }

                // With no backtick or comma, the whole text is the name, as for a plain argument.
                if (Name == null)
                    Name = content;
            }

            /// <summary>
            /// Writes the name, then any arguments comma-separated inside angle brackets, so the
            /// example above renders as Dictionary&lt;A,B&gt;.
            /// </summary>
            public void BuildFullName(StringBuilder fullName)
            {
                fullName.Append(Name);
                if (GenericParameterTypes.Count > 0)
                {
                    fullName.Append("<");

                    for (var i = 0; i < GenericParameterTypes.Count; i++)
                    {
                        if (i > 0)
                            fullName.Append(",");

                        GenericParameterTypes[i].BuildFullName(fullName);
                    }

                    fullName.Append(">");
                }
            }

            public override string ToString()
            {
                var fullName = new StringBuilder();
                BuildFullName(fullName);
                return fullName.ToString();

            }
        }
    }
}
