/*
 * Escapes text for TeamCity service message attribute values using the pipe escape syntax.
 */
using System.Text;
using System.Text.RegularExpressions;
using nCrunch.Common;

namespace NCrunch.Console
{
    public static class TeamCityExtensions
    {
        public static string TeamCityEscape(this string textToBeEscaped)
        {
            if(textToBeEscaped.IsEmptyOrNull())
                return "";

            // Matches apostrophe, newline, carriage return, pipe, both brackets and every UTF-16
            // code unit from U+00A0 up; null or empty input gives an empty string.
            return Regex.Replace(textToBeEscaped, "('|\\n|\\r|\\||\\[|\\]|[\\u00a0-\\uffff])", specialCharacterEscaper, RegexOptions.Multiline);
        }

        private static string specialCharacterEscaper(Match match)
        {
            var bytes = Encoding.Unicode.GetBytes(match.Value);
            // Encoding.Unicode is little-endian, so bytes[0] is the low byte. U+00E9 gives 0xE9,
            // which is at least 160, and becomes |0x00E9, while ' falls through to |'.
            if (bytes[0] >= 160 || bytes[1] != 0)
            {
                return "|0x" + ((int)match.Value[0]).ToString("X4");
            }
            if (match.Value.Equals("\n"))
            {
                return "|n";
            }
            if (match.Value.Equals("\r"))
            {
                return "|r";
            }
            return "|" + match.Value;
        }
    }
}
