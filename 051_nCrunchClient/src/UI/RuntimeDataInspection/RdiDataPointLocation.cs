/*
 * Records where a data point sits in a document, by line and column range, and shifts those
 * indexes through line and column maps when the document is edited.
 */
using System;
using nCrunch.Core.ChangeTracking;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    [Serializable]
    public class RdiDataPointLocation
    {
        public int LineIndex;
        public int CompiledLineIndex;
        public int ColumnIndexStart;
        public int ColumnIndexEnd;

        /// <summary>
        /// The label is placed on the line above the data point.
        /// </summary>
        public int LabelLineIndex => LineIndex - 1;

        /// <summary>
        /// Rounds down with integer division: start 10 and end 15 give 12.
        /// </summary>
        public int ColumnIndexMiddle => ColumnIndexStart + (ColumnIndexEnd - ColumnIndexStart)/2;

        /// <summary>
        /// An empty range (start equal to end) is how a location that could not be placed is
        /// marked.
        /// </summary>
        public bool IsDislocated => ColumnIndexStart == ColumnIndexEnd;

        public void MapLineIndexes(DocumentLineMap lineMap)
        {
            LineIndex = lineMap.GetUpdatedLineForLine(LineIndex);
            CompiledLineIndex = lineMap.GetUpdatedLineForLine(CompiledLineIndex);
        }

        public void MapColumnIndexes(DocumentLineColumnMap columnMap)
        {
            ColumnIndexStart = columnMap.GetUpdatedColumnForColumn(ColumnIndexStart);
            ColumnIndexEnd = columnMap.GetUpdatedColumnForColumn(ColumnIndexEnd);
        }
    }
}
