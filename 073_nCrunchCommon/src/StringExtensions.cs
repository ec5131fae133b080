/*
 * String helpers for parse checks, line splitting and counting, substring extraction, escaping,
 * case-insensitive comparison and replacement, quote-aware splitting and hashing.
 * PrefixLinesWithTabs, GetLineIndexOfText and GetLineCount all go through SplitByLineEndings. They
 * therefore share its handling of CRLF, CR and LF, and its truncation fallback for very large
 * input. The only shared state is the read-only use of the separator array, so the methods can be
 * called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace nCrunch.Common
{
    public static class StringExtensions
    {
        public static bool IsInt(this string str)
        {
            int value;
            // Returns false for null, empty, decimal or out-of-range input, such as "1.5" or
            // "3000000000"; the parsed value is discarded.
            return int.TryParse(str, out value);
        }

        public static bool EqualsIgnoringCarriageReturns(this string first, string second)
        {
            // Reference or value equality, which also makes two nulls equal; after this, a single
            // null can only fail.
            if (first == second)
                return true;

            if (first == null || second == null)
                return false;

            var i = 0;
            var j = 0;

            // Two cursors skip every '\r' independently and compare the remaining characters
            // pairwise, so "a\r\nb" equals "a\nb"; the strings match only when both cursors run
            // out together.
            while (true)
            {
                while (i < first.Length && first[i] == '\r')
                    i++;
                while (j < second.Length && second[j] == '\r')
                    j++;

                var finishedFirst = i == first.Length;
                var finishedSecond = j == second.Length;

                if (finishedFirst || finishedSecond)
                    return finishedFirst && finishedSecond;

                if (first[i] != second[j])
                    return false;

                i ++;
                j ++;
            }
        }
        public static string PrefixLinesWithTabs(this string str)
        {
            var result = "";
            // Each line, including the last, gets a leading tab and a trailing
            // Environment.NewLine; null or empty input gives an empty string because the split
            // yields no lines.
            foreach (var s in str.SplitByLineEndings())
                result = result + "\t" + s + Environment.NewLine;
            return result;
        }

        public static string PrefixWithTabsNumberOfTimes(this string str, int number)
        {
            var prefix = "";
            // Zero or a negative number leaves str unchanged.
            for (var i = 0; i < number; i++)
                prefix += "\t";
            return prefix + str;
        }

        public static string Escape(this string str)
        {
            // Backslashes are doubled first, so the backslashes added by the later replacements
            // are not doubled again; a tab becomes the two characters \ and t.
            return str.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n")
                .Replace("\t", "\\t");
        }

        public static ulong ComputeFNV64Hash(this string str)
        {
            // Feeds the whole string into an FNV64 seeded with this constant and returns the
            // resulting 64-bit value.
            var hash = new FNV64(2166136261);
            hash.AddToHash(str);
            return hash.Value;
        }

        public static bool IsEmptyOrNull(this string str)
        {
            return string.IsNullOrEmpty(str);
        }

        public static string Coalease(params string[] args)
        {
            // Returns the first argument that is neither null nor empty, or null when every
            // argument is.
            for (var i = 0; i < args.Length; i++)
                if (!args[i].IsEmptyOrNull())
                    return args[i];
            return null;
        }

        public static string Duplicate(this string str, int count)
        {
            if (count <= 0)
                return string.Empty;

            var stringBuilder = new StringBuilder(count);
            for (var i = 0; i < count; i++)
                stringBuilder.Append(str);

            return stringBuilder.ToString();
        }

        public static string GetAllTextBeforeSubstring(this string str, string subString)
        {
            var index = str.IndexOf(subString);

            if (index <= 0)
                return str;

            // Text up to, but not including, the first match, so "key=value" with "=" gives "key".
            return str.Substring(0, index);
        }

        public static string GetAllTextAfterSubstring(this string str, string subString)
        {
            var index = str.IndexOf(subString);

            if (index < 0)
                return str;

            if (index == str.Length - 1)
                return string.Empty;

            // Skips the matched substring itself, so "key=value" with "=" gives "value"; an absent
            // substring returns the whole string.
            return str.Substring(index + subString.Length, str.Length - index - subString.Length);
        }

        public static string GetAllTextAfterSubstringUntilSubstring(this string str, string startSubString,
            string endSubstring)
        {
            var startIndex = str.IndexOf(startSubString);

            if (startIndex <= 0)
                return str;

            if (startIndex == str.Length - 1)
                return string.Empty;

            // The end marker is searched only after the start marker, so "a[b]c" with "[" and "]"
            // gives "b"; with no end marker the rest of the string after the start marker is
            // returned.
            var endIndex = str.IndexOf(endSubstring, startIndex + startSubString.Length);

            if (endIndex <= 0)
                return str.Substring(startIndex + startSubString.Length, str.Length - startIndex - startSubString.Length);

            return str.Substring(startIndex + startSubString.Length, endIndex - startIndex - startSubString.Length);
        }

        public static int GetLineIndexOfText(this string[] array, string textToFind)
        {
            // Returns the index of the first line that contains the text (ordinal,
            // case-sensitive), or -1.
            for (var i = 0; i < array.Length; i++)
                if (array[i].Contains(textToFind))
                    return i;

            return -1;
        }

        public static int GetLineIndexOfText(this string multiLineString, string textToFind)
        {
            return multiLineString.SplitByLineEndings().GetLineIndexOfText(textToFind);
        }

        public static string[] SplitByLineEndings(this string str)
        {
            if (str.IsEmptyOrNull())
                return new string[0];

            try
            {
                // "\r\n" is listed first so a Windows line break splits once instead of leaving an
                // empty entry between \r and \n; "a\r\nb\n" gives "a", "b" and a trailing empty
                // entry.
                return str.Split(_lineEndingSeparators, StringSplitOptions.None);
            }
            catch (OutOfMemoryException)
            {
                // On running out of memory, collects garbage and retries on the first half,
                // halving again recursively if needed, then appends a line saying the output was
                // truncated.
                GC.Collect();
                return (SplitByLineEndings(str.Substring(0, str.Length/2)).Concat(new[]
                {
                    "Output too large, it was truncated."
                })).ToArray();
            }
        }

        private static string[] _lineEndingSeparators = {"\r\n", "\r", "\n"};

        public static int GetLineCount(this string str)
        {
            if (str.IsEmptyOrNull())
                return 0;
            // A trailing line ending counts as an extra empty line, so "a\n" counts as 2.
            return str.SplitByLineEndings().Length;
        }

        public static string RepeatLines(this string str, int numberOfLines)
        {
            var stringBuilder = new StringBuilder(str.Length*numberOfLines);
            // The result holds numberOfLines copies, each followed by a
            // newline.
            for (var i = 0; i < numberOfLines; i++)
                stringBuilder.AppendLine(str);
            return stringBuilder.ToString();
        }

        public static bool ContainsCaseInsensitive(this string container, string containedText)
        {
            // Ordinal case-insensitive search, independent of culture.
            return container.IndexOf(containedText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool CompareCaseInsensitive(this string first, string second)
        {
            // Unlike ContainsCaseInsensitive, this uses the current culture's case rules.
            return string.Compare(first, second, true) == 0;
        }

        public static bool IsNumeric(this string str)
        {
            int value;
            return int.TryParse(str, out value);
        }

        public static string PluraliseWhere(this string value, bool condition)
        {
            if (condition)
            {
                // Words ending in a lowercase s get "es", so "class" becomes "classes"; others get
                // "s".
                if (value.EndsWith("s"))
                    return value + "es";
                return value + "s";
            }
            return value;
        }

        public static string Replace(this string original, string pattern, string replacement,
            StringComparison comparisonType)
        {
            // A negative size lets the overload below choose the builder capacity.
            return original.Replace(pattern, replacement, comparisonType, -1);
        }

        public static string Replace(this string original, string pattern, string replacement,
            StringComparison comparisonType, int stringBuilderInitialSize)
        {
            if (original == null)
                return null;

            if (String.IsNullOrEmpty(pattern))
                return original;

            var lenPattern = pattern.Length;
            var idxPattern = -1;
            var idxLast = 0;

            // Copies the text between matches, followed by the replacement, for each match found
            // with the given comparison. The search resumes after each match, so matches never
            // overlap: "aXbx" with "x", "-" and OrdinalIgnoreCase gives "a-b-".
            idxPattern = original.IndexOf(pattern, comparisonType);

            // The default capacity is the input length, capped at 4096 characters.
            var result =
                new StringBuilder(stringBuilderInitialSize < 0
                    ? Math.Min(4096, original.Length)
                    : stringBuilderInitialSize);

            while (idxPattern >= 0)
            {
                result.Append(original, idxLast, idxPattern - idxLast);
                result.Append(replacement);

                idxLast = idxPattern + lenPattern;
                idxPattern = original.IndexOf(pattern, idxLast, comparisonType);
            }

            // Copies the tail after the last match, or the whole input when nothing matched.
            result.Append(original, idxLast, original.Length - idxLast);

            return result.ToString();
        }

        public static string[] SplitByParameterNotation(this string str)
        {
            var parameters = new List<string>();
            var builder = new StringBuilder();

            var insideSpeechMarks = false;
            for (var index = 0; index < str.Length; index++)
            {
                var character = str[index];
                // Quotes toggle quoting and are dropped, and spaces outside quotes end a
                // parameter, so `a "b c"` gives "a" and "b c". Consecutive spaces produce empty
                // entries, unlike StringHelper.SplitStringConsideringQuotes.
                if (character == '\"')
                    insideSpeechMarks = !insideSpeechMarks;
                else if (!insideSpeechMarks && character == ' ')
                {
                    parameters.Add(builder.ToString());
                    builder.Length = 0;
                }
                else
                    builder.Append(character);
            }

            // An empty final parameter is not added, so a trailing space adds no entry.
            if (builder.Length > 0)
                parameters.Add(builder.ToString());

            return parameters.ToArray();
        }

        public static string ExtendCamelCase(this string str)
        {
            var stringBuilder = new StringBuilder();

            for (var i = 0; i < str.Length; i++)
            {
                var currentChar = str[i];
                // Inserts a space before each uppercase letter except the first character, so
                // "RunTests" becomes "Run Tests" and "IOError" becomes "I O Error".
                if (char.IsUpper(currentChar) && i > 0)
                    stringBuilder.Append(' ');

                stringBuilder.Append(currentChar);
            }

            return stringBuilder.ToString();
        }

        public static string[] SplitWithLowAllocation(this string str, char separator)
        {
            // A first pass counts separators so the result array is allocated at exactly count + 1
            // entries. "a,,b" gives "a", "" and "b"; an empty string gives one empty entry.
            var separatorCount = 0;
            for (var i = 0; i < str.Length; i++)
                if (str[i] == separator)
                    separatorCount++;

            var result = new string[separatorCount + 1];
            var resultIndex = 0;
            var currentSubStringStartIndex = 0;

            for (var i = 0; i < str.Length; i++)
            {
                if (str[i] != separator)
                    continue;

                result[resultIndex] = str.Substring(currentSubStringStartIndex, i - currentSubStringStartIndex);
                currentSubStringStartIndex = i + 1;
                resultIndex++;
            }
            result[resultIndex] = str.Substring(currentSubStringStartIndex);

            return result;
        }
    }
}
