/*
 * Places value labels for runtime data points in free space around the source text they belong to.
 * The constructor splits the source into lines and builds two line-by-column grids: one marks
 * non-space source characters, the other marks cells already taken by labels.
 * ArrangeDataPointValue locates the marker for a value, then searches nearby cells for a label
 * slot, first avoiding source text and then allowing overlap with it. Each accepted slot is marked
 * so that later labels avoid it. Reset clears only the label grid, so the same source can be laid
 * out again.
 */
using System;
using System.Linq;
using nCrunch.Common;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class RdiDataPointArranger
    {
        private readonly string[] sourceLines;
        /// <summary>
        /// Rows are indexed by line and columns run up to the longest line's length; true means a
        /// non-space source character is in that cell.
        /// </summary>
        private readonly bool[][] sourceLinesIsCharacterOccupied;
        /// <summary>
        /// Set by EnsureLabelIsAllocated and cleared by Reset. Labels never overlap because every
        /// slot check consults this grid.
        /// </summary>
        private readonly bool[][] sourceLinesIsCharacterUsedAsADataPointLabel;
        private readonly int longestSourceFileLine;
        private readonly GenericRdiDataPointSourceLocator rdiDataPointLocator;

        public RdiDataPointArranger(string sourceFileContent)
        {
            sourceLines = sourceFileContent.SplitByLineEndings();

            if (sourceLines.Length == 0)
            {
                longestSourceFileLine = 0;
            }
            else
            {
                longestSourceFileLine = sourceLines.Max(l => l.Length);
            }

            rdiDataPointLocator = new GenericRdiDataPointSourceLocator(sourceLines);

            sourceLinesIsCharacterOccupied = new bool[sourceLines.Count()][];
            sourceLinesIsCharacterUsedAsADataPointLabel = new bool[sourceLines.Count()][];

            for (var i = 0; i < sourceLines.Length; i++)
            {
                var line = sourceLines[i];

                // Every row gets the full width of the longest line, so labels can extend past the
                // end of short lines into empty space.
                sourceLinesIsCharacterOccupied[i] = new bool[longestSourceFileLine];
                sourceLinesIsCharacterUsedAsADataPointLabel[i] = new bool[longestSourceFileLine];

                var lineIsCharacterOccupied = sourceLinesIsCharacterOccupied[i];
                for (int j = 0; j < line.Length; j++)
                {
                    // Only the space character counts as empty, so tabs and other whitespace mark
                    // the cell as occupied.
                    if (line[j] != ' ')
                    {
                        lineIsCharacterOccupied[j] = true;
                    }
                }
            }
        }

        public static string TruncateRdiString(string value, bool processLineBreaks = true, int maxLength = 100)
        {
            // Line breaks become a visible {br} marker so the label stays on one line.
            value = value.Replace("\r\n", "{br}").Replace("\n", "{br}");

            // Text over 100 characters is cut to 96 and " ..." is appended, giving exactly 100;
            // for example, a 150-character value becomes 96 characters plus the suffix.
            if (value.Length > 100)
            {
                return value.Substring(0, 96) + " ...";
            }

            return value;
        }

        public void Reset()
        {
            foreach (var lineOccupied in sourceLinesIsCharacterUsedAsADataPointLabel)
            {
                for (var i = 0; i < lineOccupied.Length; i++)
                {
                    lineOccupied[i] = false;
                }
            }
        }

        /// <summary>
        /// Checks a horizontal run of length cells on one line. An out-of-range line or run returns
        /// false rather than throwing. A cell already used by a label always rejects the run; a
        /// source character rejects it only when restrictToCompletelyEmptyText is false.
        /// </summary>
        private bool TextAreaAvailableAndFree(int startIndexColumn, int lineIndex, int length, bool restrictToCompletelyEmptyText)
        {
            if (lineIndex < 0 || lineIndex >= sourceLinesIsCharacterOccupied.Length)
            {
                return false;
            }

            var lineIsCharacterOccupied = sourceLinesIsCharacterOccupied[lineIndex];
            var lineIsCharacterUsedAsADataPointLabel = sourceLinesIsCharacterUsedAsADataPointLabel[lineIndex];

            // The run must end strictly before the grid width: with width 40 and length 10, start
            // 30 reaches 40 and is rejected, while start 29 is accepted.
            if (startIndexColumn < 0 || startIndexColumn + length >= lineIsCharacterOccupied.Length)
            {
                return false;
            }

            for (int j = startIndexColumn; j < startIndexColumn + length; j++)
            {
                if (lineIsCharacterUsedAsADataPointLabel[j])
                {
                    return false;
                }

                if (!restrictToCompletelyEmptyText && lineIsCharacterOccupied[j])
                {
                    return false;
                }
            }

            return true;
        }

        public static string GetLabelValue(RdiDataPointValue dataPointValue, RdiDataPointPresentationDetails labelDetails)
        {
            // A reliable marker match shows only the value. Otherwise the value's name is
            // prefixed, so the label reads as "name: value".
            if (labelDetails.MarkerLocation.IsReliableMatch)
            {
                return TruncateRdiString(dataPointValue.Value.ToStringWithNullTolerance("null"), false);
            }
            else
            {
                return dataPointValue.Name + ": " + TruncateRdiString(dataPointValue.Value.ToStringWithNullTolerance("null"), false);
            }
        }

        /// <summary>
        /// Records the position on details and marks its cells as taken only if the slot is free.
        /// This lets later labels in the same layout avoid it.
        /// </summary>
        private bool EnsureLabelIsAllocated(int startIndexColumn, RdiDataPointPresentationDetails details, int lineIndex, int length, bool restrictToEmptyText)
        {
            if (!TextAreaAvailableAndFree(startIndexColumn, lineIndex, length, restrictToEmptyText))
            {
                return false;
            }

            details.LabelColumnIndex = startIndexColumn;
            details.LabelLineIndex = lineIndex;

            var lineIsCharacterUsedAsADataPointLabel = sourceLinesIsCharacterUsedAsADataPointLabel[lineIndex];
            for (var i = startIndexColumn; i < startIndexColumn + length; i++)
            {
                lineIsCharacterUsedAsADataPointLabel[i] = true;
            }
            return true;
        }

        /// <summary>
        /// Centres the label on the marker's middle column, then widens the search one column at a
        /// time. For each offset it tries the start shifted right, then shifted left, and at each
        /// start tries the line above, the line below, two above, two below and finally the
        /// marker's own line. Example: marker middle 20 and label length 8 give start 16 at offset
        /// 0, then 17 and 15 at offset 1.
        /// </summary>
        private bool TryToFindLocationForLabel(RdiDataPointValue dataPointValue, RdiDataPointPresentationDetails details, bool restrictToEmptyText)
        {
            string labelValue = GetLabelValue(dataPointValue, details);

            int length = labelValue.Length;

            var markerLocationLineIndex = details.MarkerLocation.LineIndex;

            int startIndexColumn;
            int lineIndex;
            int centralMarkerIndex = details.MarkerLocation.ColumnIndexMiddle;
            int centralTextIndex = (length / 2);
            // The search runs as far as the larger of the marker's column and the widest shift
            // that could still fit the label. If that bound is zero or less, no position is tried
            // and the method returns false.
            int maxOffsetX = Math.Max(longestSourceFileLine - length, centralMarkerIndex);

            for (var labelOffsetX = 0; labelOffsetX < maxOffsetX; labelOffsetX++)
            {
                startIndexColumn = centralMarkerIndex - centralTextIndex + labelOffsetX;

                lineIndex = markerLocationLineIndex - 1;
                if (EnsureLabelIsAllocated(startIndexColumn, details, lineIndex, length, restrictToEmptyText))
                {
                    return true;
                }

                lineIndex = markerLocationLineIndex + 1;
                if (EnsureLabelIsAllocated(startIndexColumn, details, lineIndex, length, restrictToEmptyText))
                {
                    return true;
                }

                lineIndex = markerLocationLineIndex - 2;
                if (EnsureLabelIsAllocated(startIndexColumn, details, lineIndex, length, restrictToEmptyText))
                {
                    return true;
                }

                lineIndex = markerLocationLineIndex + 2;
                if (EnsureLabelIsAllocated(startIndexColumn, details, lineIndex, length, restrictToEmptyText))
                {
                    return true;
                }

                lineIndex = markerLocationLineIndex;
                if (EnsureLabelIsAllocated(startIndexColumn, details, lineIndex, length, restrictToEmptyText))
                {
                    return true;
                }

                startIndexColumn = centralMarkerIndex - centralTextIndex - labelOffsetX;

                lineIndex = markerLocationLineIndex - 1;
                if (EnsureLabelIsAllocated(startIndexColumn, details, lineIndex, length, restrictToEmptyText))
                {
                    return true;
                }

                lineIndex = markerLocationLineIndex + 1;
                if (EnsureLabelIsAllocated(startIndexColumn, details, lineIndex, length, restrictToEmptyText))
                {
                    return true;
                }

                lineIndex = markerLocationLineIndex - 2;
                if (EnsureLabelIsAllocated(startIndexColumn, details, lineIndex, length, restrictToEmptyText))
                {
                    return true;
                }

                lineIndex = markerLocationLineIndex + 2;
                if (EnsureLabelIsAllocated(startIndexColumn, details, lineIndex, length, restrictToEmptyText))
                {
                    return true;
                }

                lineIndex = markerLocationLineIndex;
                if (EnsureLabelIsAllocated(startIndexColumn, details, lineIndex, length, restrictToEmptyText))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null when neither pass finds a slot; otherwise the returned details carry the
        /// marker location plus the label's line and column.
        /// </summary>
        public RdiDataPointPresentationDetails ArrangeDataPointValue(RdiDataPointValue dataPointValue, int dataPointLineIndex)
        {
            var details = new RdiDataPointPresentationDetails();

            details.MarkerLocation = rdiDataPointLocator.LocateDataPoint(dataPointValue, dataPointLineIndex);
            
            // The first pass keeps labels off source text entirely. The second runs only if that
            // fails, and allows labels over code but still not over other labels.
            if (TryToFindLocationForLabel(dataPointValue, details, false))
            {
                return details;
            }

            if (TryToFindLocationForLabel(dataPointValue, details, true))
            {
                return details;
            }

            return null;
        }
    }
}
