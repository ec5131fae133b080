/*
 * Expands %NAME% tokens by replacing each with the named environment variable's value, or with
 * nothing when it is unset, copying all other characters unchanged in one left-to-right pass.
 */
using System;
using System.Text;

namespace nCrunch.Module.MSTest.Integration
{
    public static class EnvironmentVariableResolver
    {
        public static string ResolveEnvironmentVariables(string str)
        {
            var stringBuilder = new StringBuilder();
            var isResolvingVariable = false;
            var resolutionIndex = 0;

            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] == '%')
                {
                    if(isResolvingVariable)
                    {
                        isResolvingVariable = false;
                        // The substring starts at the opening %, so TrimStart strips it: for
                        // "a%B%c" it is "%B", the name is "B" and the result is "a" + value + "c".
                        stringBuilder.Append(resolveVariable(str.Substring(resolutionIndex, i - resolutionIndex).TrimStart('%')));
                    }
                    else
                    {
                        isResolvingVariable = true;
                        resolutionIndex = i;
                    }
                }
                else if (!isResolvingVariable)
                {
                    stringBuilder.Append(str[i]);
                }
            }

            if(isResolvingVariable)
            {
                // An unclosed % is kept literally with the text after it, so "50%" stays "50%".
                stringBuilder.Append(str.Substring(resolutionIndex));
            }

            return stringBuilder.ToString();
        }

        private static string resolveVariable(string variableName)
        {
            return Environment.GetEnvironmentVariable(variableName) ?? string.Empty;
        }
    }
}
