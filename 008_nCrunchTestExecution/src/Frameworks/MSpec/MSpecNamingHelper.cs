/*
 * Turns an MSpec test name into its display form through three string passes applied in a fixed
 * order.
 */
using System.Text.RegularExpressions;

namespace nCrunch.TestExecution.Frameworks.MSpec
{
    public static class MSpecNamingHelper
    {
        /// <summary>
        /// Matches a name not preceded by =, comma or an angle bracket, followed by an
        /// angle-bracketed run of letters, digits, =, brackets, dots, spaces, commas and
        /// underscores.
        /// </summary>
        private static readonly Regex mSpecGenericTypeEqualsType = new Regex(@"((?<![=,<>])[^=,<>. ]+)(<)([a-zA-Z=><.0-9 ,_]+)(>)",
                                                                             RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static string Format(string name)
        {
            name = FilterFriendlyGenericTypeName(name);
            name = ForceReservedCharactersToLiterals(name);
            name = FixUnderscoresForSpaces(name);
            return name;
        }

        private static string ForceReservedCharactersToLiterals(string name)
        {
            name = name.Replace(ReservedSeparators.SubElement, "\\" + ReservedSeparators.SubElement);
            return name;
        }

        private static string FixUnderscoresForSpaces(string name)
        {
            // For example, should_pass becomes should pass.
            name = name.Replace('_', ' ');
            return name;
        }

        private static string FilterFriendlyGenericTypeName(string name)
        {
            // Keeps the name and the opening bracket but drops the arguments and the closing
            // bracket, so Spec<T=int> becomes Spec<.
            name = mSpecGenericTypeEqualsType.Replace(name, @"$1$2");
            return name;
        }
    }
}
