/*
 * Keeps the ordered list of ranges that turns a source file into its target image, plus a side
 * list holding only the copy ranges for binary search. Each range's MappingDelta is how far its
 * target position sits from its source position. InsertPadding adds zero-filled insert ranges,
 * splits any copy range the padding lands inside, and raises the delta of every later range by the
 * padding length. TryMapSourceOffsetToTargetOffset answers lookups from the copy ranges first,
 * then from the end of source data, then from insert range starts.
 */
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Manipulation
{
    public class CilManipulatedFileRanges
    {
        private List<CilCopyDataRange> _copyRanges;

        public IList<CilDataRange> Ranges { get; private set; }

        /// <summary>
        /// The caller's list is held by reference, so inserts here change it too. _copyRanges keeps
        /// list order, which the binary searches need to be ascending by source offset.
        /// </summary>
        public CilManipulatedFileRanges(IList<CilDataRange> ranges)
        {
            Ranges = ranges;
            _copyRanges = new List<CilCopyDataRange>(ranges.Count);
            for (int i = 0; i < ranges.Count; i++)
            {
                CilCopyDataRange copyRange = ranges[i] as CilCopyDataRange;
                if (copyRange != null)
                    _copyRanges.Add(copyRange);
            }
        }

        public CilManipulatedFileContent BuildFileContent(byte[] sourceFileContent, CilFileContentType fileContentType)
        {
            return new CilManipulatedFileContent(this, sourceFileContent, fileContentType);
        }

        public void InsertPadding(uint sourceOffset, uint size)
        {
            // The padding goes before the first range that compares greater or equal, or at the
            // end if none does.
            CilInsertDataRange padding = new CilInsertDataRange(sourceOffset, new byte[size]);

            for (int i = 0; i < Ranges.Count; i++)
            {
                if (Ranges[i].CompareTo(padding) >= 0)
                {
                    insertPaddingInPosition(padding, i);
                    return;
                }
            }

            insertPaddingInPosition(padding, Ranges.Count);
        }

        private void insertPaddingInPosition(CilInsertDataRange padding, int position)
        {
            Ranges.Insert(position, padding);

            // If the previous copy range extends past the padding's source offset, it is split
            // there. The piece Split returns goes after the padding with the same delta, which the
            // shift loop below then raises. For example, with delta 8 and size 0x10, the piece's
            // delta becomes 0x18.
            if (position > 0)
            {
                CilDataRange previousRange = Ranges[position - 1]; 
                if (previousRange is CilCopyDataRange && previousRange.SourceEndOffset > padding.SourceStartOffset)
                {
                    CilCopyDataRange previousCopyRange = (CilCopyDataRange)previousRange;

                    CilCopyDataRange splitCopyRange = previousCopyRange.Split(padding.SourceStartOffset);

                    splitCopyRange.MappingDelta = previousRange.MappingDelta;
                    Ranges.Insert(position + 1, splitCopyRange);

                    // The split piece goes right after its original so _copyRanges stays sorted.
                    int copyRangeIndex = _copyRanges.BinarySearch(previousCopyRange);
                    _copyRanges.Insert(copyRangeIndex + 1, splitCopyRange);
                }

                // The padding takes the previous range's delta plus that range's
                // GetDeltaAdjustment.
                padding.MappingDelta = previousRange.MappingDelta + previousRange.GetDeltaAdjustment();
            }


            // Every range after the padding, including any split piece, moves by the padding
            // length.
            for (int i = position + 1; i < Ranges.Count; i++)
                Ranges[i].MappingDelta += (int)padding.Length;
        }

        /// <summary>
        /// Insert ranges have no source bytes and are skipped, so the end comes from the last copy
        /// or remove range. Throws if there is none.
        /// </summary>
        private uint getSourceDataEnd()
        {
            for (int i = Ranges.Count - 1; i >= 0; i--)
            {
                CilDataRange range = Ranges[i];
                if (range is CilRemoveDataRange || range is CilCopyDataRange)
                    return range.SourceStartOffset + range.Length;
            }
            throw new CilFormatException("No source data found");
        }

        /// <summary>
        /// Uses half-open [start, end) intervals and needs _copyRanges sorted and non-overlapping.
        /// Offsets in gaps give null.
        /// </summary>
        private CilCopyDataRange findEnclosingCopyRange(uint sourceOffset)
        {
            // Binary search to find copy range
            int searchHigh = _copyRanges.Count;
            int index = 0;
            while (index != searchHigh)
            {
                int searchIndex = (searchHigh - index) / 2 + index;
                CilCopyDataRange copyRange = _copyRanges[searchIndex];

                if (sourceOffset < copyRange.SourceStartOffset)
                    searchHigh = searchIndex;
                else
                if (sourceOffset >= copyRange.SourceEndOffset)
                    index = searchIndex + 1;
                else
                    return copyRange;
            }

            return null;
        }

        public uint? TryMapSourceOffsetToTargetOffset(uint sourceOffset)
        {
            CilCopyDataRange copyRange = findEnclosingCopyRange(sourceOffset);

            if (copyRange != null)
                return (uint) (sourceOffset + copyRange.MappingDelta);

            // An offset one past the last source byte lies in no copy range. It maps to the target
            // end of the last insert or copy range, so an end-of-data pointer follows the data.
            // This is recomputed on each call.
            if (sourceOffset == getSourceDataEnd())
            {
                // Some compilers add items at the end of the source data
                for (int i = Ranges.Count - 1; i >= 0; i--)
                {
                    CilDataRange range = Ranges[i];
                    if (range is CilInsertDataRange || range is CilCopyDataRange)
                        return (uint) (range.SourceStartOffset + range.MappingDelta + range.Length);
                }
            }

            // Last resort: an offset equal to an insert range's start maps to where that insert
            // begins. The first match wins.
            foreach (CilDataRange range in Ranges)
            {
                if (range is CilInsertDataRange)
                {
                    CilInsertDataRange insertRange = (CilInsertDataRange) range;
                    if (insertRange.SourceStartOffset == sourceOffset)
                        return (uint) (sourceOffset + insertRange.MappingDelta);
                }
            }

            return null;
        }
    }
}
