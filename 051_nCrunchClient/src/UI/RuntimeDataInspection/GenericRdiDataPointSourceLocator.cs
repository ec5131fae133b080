/*
 * Finds the column span of a named data point in source lines by scanning for the name as a whole
 * identifier token. LocateDataPoint first strips any angle-bracket wrapper from the name.
 * Parameter data points then get a backward search from the mapped line, and all others get a
 * forward search over the rows the data point covers. Both searches give up when the name is
 * absent or occurs more than once, and then return a fallback on the mapped line. FindWordInString
 * is the shared token matcher.
 */
using nCrunch.Compiler.RuntimeDataInspection;
using System;
using System.Text;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class GenericRdiDataPointSourceLocator
    {
        private string[] _sourceLines;

        public GenericRdiDataPointSourceLocator(string[] sourceLines)
        {
            _sourceLines = sourceLines;
        }

        /// <summary>
        /// LineIndex and CompiledLineIndex start as mappedLineIndex; only an unambiguous match
        /// moves LineIndex and sets the columns to cover the name.
        /// </summary>
        public RdiDataPointLocation LocateDataPoint(RdiDataPoint dataPoint, string dataPointName, int mappedLineIndex)
        {
            dataPointName = stripCompilerGeneratedStuffFromDataPointName(dataPointName);

            var dataPointLocation = new RdiDataPointLocation
            {
                LineIndex = mappedLineIndex,
                CompiledLineIndex = mappedLineIndex
            };

            // An empty name or a line outside the array returns the mapped line with no columns
            // set here.
            if (dataPointName == null || dataPointName.Length == 0 || mappedLineIndex < 0 || mappedLineIndex >= _sourceLines.Length) 
                return dataPointLocation;

            if (dataPoint.Reference.Type == RdiDataReferenceType.SignatureParameter)
                return locateParameterDataPoint(dataPoint, dataPointName, mappedLineIndex);

            var comparisonLine = _sourceLines[mappedLineIndex];

            // The fallback column is the first non-blank character of the mapped line.
            dataPointLocation.ColumnIndexStart = dataPointLocation.ColumnIndexEnd
                 = getFirstNonSpaceCharacter(comparisonLine);

            var foundLineIndex = -1;
            var indexOfWord = 0;

            // Walks the SourceRowCount rows from the mapped line; a count of zero or less skips
            // the loop and keeps the fallback.
            for (var lineIndex = mappedLineIndex;
                lineIndex < mappedLineIndex + dataPoint.SourceRowCount;
                lineIndex++)
            {
                if (lineIndex >= _sourceLines.Length)
                    return dataPointLocation;

                comparisonLine = _sourceLines[lineIndex];

                var posInString = 0;
                var maxPositionInString = -1;

                if (lineIndex == mappedLineIndex)
                {
                    // Only the first row starts at SourceColumnStartIndex, and a start past its
                    // end keeps the fallback.
                    if (dataPoint.SourceColumnStartIndex >= comparisonLine.Length)
                        return dataPointLocation;

                    posInString = dataPoint.SourceColumnStartIndex;
                }

                // Only the last row is capped at SourceColumnEndIndex; other rows are searched to
                // their end.
                if (lineIndex == mappedLineIndex + dataPoint.SourceRowCount - 1)
                    maxPositionInString = dataPoint.SourceColumnEndIndex;

                var wordPosition = FindWordInString(dataPointName, comparisonLine, posInString, maxPositionInString);

                if (wordPosition >= 0)
                {
                    // A hit on an earlier row, or a second hit later on this row, makes the match
                    // ambiguous, so the fallback is returned.
                    if (foundLineIndex > -1 || FindWordInString(dataPointName, comparisonLine, wordPosition + dataPointName.Length, maxPositionInString) > -1)
                        return dataPointLocation;

                    foundLineIndex = lineIndex;
                    indexOfWord = wordPosition;
                }
            }

            if (foundLineIndex > -1)
            {
                dataPointLocation.LineIndex = foundLineIndex;
                dataPointLocation.ColumnIndexStart = indexOfWord;
                dataPointLocation.ColumnIndexEnd = indexOfWord + dataPointName.Length;
            }

            return dataPointLocation;
        }

        /// <summary>
        /// Turns "&lt;count&gt;5" into "count"; if the first "&gt;" comes right after the "&lt;",
        /// as in "&lt;&gt;x", the name is returned unchanged.
        /// </summary>
        private string stripCompilerGeneratedStuffFromDataPointName(string dataPointName)
        {
            if (dataPointName != null && dataPointName.StartsWith("<") && dataPointName.Contains(">"))
            {
                var commaPos = dataPointName.IndexOf("<");
                var nextCommaPos = dataPointName.IndexOf(">");

                if (nextCommaPos > commaPos + 1)
                    dataPointName = dataPointName.Substring(commaPos + 1, nextCommaPos - commaPos - 1);
            }
            return dataPointName;
        }

        /// <summary>
        /// Searches backward because a parameter name can sit on an earlier line of the signature.
        /// The first line is searched only before SourceColumnStartIndex, or in full when that is
        /// negative, and earlier lines in full, each with comments removed. The fallback stays at
        /// the start column on the mapped line.
        /// </summary>
        private RdiDataPointLocation locateParameterDataPoint(RdiDataPoint dataPoint, string dataPointName, int mappedLineIndex)
        {
            var currentSearchIndex = mappedLineIndex;
            int firstCharacterToSearch = dataPoint.SourceColumnStartIndex;

            var dataPointLocation = new RdiDataPointLocation
            {
                LineIndex = mappedLineIndex,
                CompiledLineIndex = mappedLineIndex,
                ColumnIndexStart = firstCharacterToSearch,
                ColumnIndexEnd = firstCharacterToSearch
            };

            var bestLineIndex = -1;
            var bestLinePosition = -1;

            for (; currentSearchIndex >= 0; currentSearchIndex--)
            {
                var comparisonLine = stripCommentsFromLine(_sourceLines[currentSearchIndex]);

                if (firstCharacterToSearch < 0)
                    firstCharacterToSearch = comparisonLine.Length;

                var wordPosition = FindWordInString(dataPointName, comparisonLine, 0, firstCharacterToSearch);
                if (wordPosition >= 0)
                {
                    // A second occurrence on this line, or any hit after the first one, is treated
                    // as ambiguous.
                    if (bestLineIndex >= 0 || FindWordInString(dataPointName, comparisonLine, wordPosition + 1, firstCharacterToSearch) >= 0)
                        return dataPointLocation;

                    bestLineIndex = currentSearchIndex;
                    bestLinePosition = wordPosition;
                }

                // Stops after a line that is blank or has a "}" before the search limit; a hit on
                // that line still counts.
                if (comparisonLine.Substring(0, Math.Min(firstCharacterToSearch, comparisonLine.Length)).Contains("}") || comparisonLine.Trim().Length == 0)
                    break;

                firstCharacterToSearch = -1;
            }

            if (bestLineIndex < 0)
                return dataPointLocation;

            dataPointLocation.LineIndex = bestLineIndex;
            dataPointLocation.ColumnIndexStart = bestLinePosition;
            dataPointLocation.ColumnIndexEnd = bestLinePosition + dataPointName.Length;
            return dataPointLocation;
        }

        /// <summary>
        /// Cuts at the last "//", so text after an earlier "//" is kept, and a "//" inside a string
        /// literal also counts.
        /// </summary>
        private string stripCommentsFromLine(string sourceLine)
        {
            var startOfComments = sourceLine.LastIndexOf("//");
            if (startOfComments < 0)
                return sourceLine;

            return sourceLine.Substring(0, startOfComments);
        }

        /// <summary>
        /// Returns 0 for a blank or empty line.
        /// </summary>
        private int getFirstNonSpaceCharacter(string sourceLine)
        {
            for(var pos =0; pos < sourceLine.Length; pos++)
            {
                if (sourceLine[pos] != ' ' && sourceLine[pos] != '\t')
                    return pos;
            }
            return 0;
        }

        /// <summary>
        /// Returns the start of the first whole-token match between startPosition and maxPosition
        /// (negative means the string's end), or -1. Tokens are runs of letters, digits and
        /// underscores, so "count" does not match inside "counter". For example, word "a" in "b =
        /// a;" ends at the ';' at index 5, which gives 4.
        /// </summary>
        public static int FindWordInString(string word, string str, int startPosition = 0, int maxPosition = -1)
        {
            var builder = new StringBuilder();
            if (maxPosition < 0)
                maxPosition = str.Length;

            for (var index = startPosition; index < maxPosition; index++)
            {
                if (index >= str.Length)
                    break;

                var character =  str[index];

                if (Char.IsLetter(character) || Char.IsDigit(character) || character == '_')
                    builder.Append(character);
                else
                {
                    if (builder.Length == word.Length && builder.ToString() == word)
                        return index - builder.Length;

                    builder.Clear();
                }
            }

            // Handles a token that runs to the end of the range; its start is the range end minus
            // its length.
            if (builder.Length == word.Length && builder.ToString() == word)
                return Math.Min(maxPosition, str.Length) - builder.Length;

            return -1;
        }
    }
}
