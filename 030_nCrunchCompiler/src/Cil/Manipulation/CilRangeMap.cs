/*
 * Collects insert and remove edits against an original file's bytes and turns them into an ordered
 * list of ranges covering the whole output. Removals at the same source offset are joined as they
 * are added. BuildRanges sorts all ranges, joins neighbouring ones of the same type at the same
 * offset, and fills the gaps between them with copy ranges from the source. Each range also gets
 * the mapping delta accumulated before it.
 */
using System.Collections.Generic;
using nCrunch.Common.Containers;

namespace nCrunch.Compiler.Cil.Manipulation
{
    public class CilRangeMap
    {
        private byte[] _sourceFileContent;
        private List<CilDataRange> _ranges = new List<CilDataRange>();
        private Dictionary<uint, CilDataRange> _removalRangesBySourceOffset = new Dictionary<uint, CilDataRange>();

        public CilRangeMap(byte[] sourceFileContent)
        {
            _sourceFileContent = sourceFileContent;
        }

        public void AddRange(CilDataRange range)
        {
            // Sequence records the order in which ranges were added.
            range.Sequence = _ranges.Count;

            // Inserts are not merged here, so several inserts at one offset are all kept.
            if (range is CilInsertDataRange)
            {
                _ranges.Add(range);
                return;
            }

            var existingRemoval = _removalRangesBySourceOffset.TryGet(range.SourceStartOffset);

            // A further removal at an offset that already has one is joined into the first and is
            // not listed again.
            if (existingRemoval != null)
                range.JoinTo(existingRemoval);
            else
            {
                _removalRangesBySourceOffset.Add(range.SourceStartOffset, range);
                _ranges.Add(range);
            }
        }

        public uint GetTotalBytesAdded()
        {
            uint totalBytesAdded = 0;

            foreach (var range in _ranges)
            {
                // Copy ranges don't change the size; only inserts and removals count.
                if (range is CilInsertDataRange)
                    totalBytesAdded += range.Length;
                else if (range is CilRemoveDataRange)
                    totalBytesAdded -= range.Length;
            }

            return totalBytesAdded;
        }

        private void joinRanges()
        {
            int position = 0;

            CilDataRange previousRange = null;

            while (position < _ranges.Count)
            {
                var nextRange = _ranges[position];

                // After sorting, ranges of the same type with the same source start are merged.
                // The position isn't advanced after a removal from the list, so a run of three
                // merges into the first.
                if (previousRange != null && nextRange.SourceStartOffset == previousRange.SourceStartOffset && nextRange.GetType() == previousRange.GetType())
                {
                    nextRange.JoinTo(previousRange);

                    _ranges.RemoveAt(position);
                }
                else
                {
                    previousRange = nextRange;
                    position++;
                }
            }
        }

        public CilManipulatedFileRanges BuildRanges()
        {
            // With no edits, the whole file is copied unchanged.
            if (_ranges.Count == 0)
                return new CilManipulatedFileRanges(new List<CilDataRange>{new CilCopyDataRange(0, (uint)_sourceFileContent.Length, _sourceFileContent)});

            _ranges.Sort();
            joinRanges();

            var finalRanges = new List<CilDataRange>(_ranges.Count * 2);

            int currentDelta = 0;
            uint currentSourcePosition = 0;
            CilDataRange previousRange = null;

            foreach (var range in _ranges)
            {
                // Bytes before the first source-consuming change are copied with the delta accumulated so far.
                if (currentSourcePosition == 0 && range.SourceStartOffset > 0)
                {
                    finalRanges.Add(new CilCopyDataRange(0, range.SourceStartOffset, _sourceFileContent) {MappingDelta = currentDelta});
                    currentSourcePosition = range.SourceStartOffset;
                }

                // Fills the unchanged gap since the previous removal's end. Example: in a 100-byte
                // file with an insert at 10 and a removal of [50,54), the result is copy [0,10),
                // insert, copy [10,50), removal, copy [54,100).
                if (currentSourcePosition < range.SourceStartOffset)
                {
                    var gapSize = (int)(range.SourceStartOffset - currentSourcePosition);

                    if (gapSize > 0)
                    {
                        finalRanges.Add(new CilCopyDataRange(currentSourcePosition, (uint) gapSize, _sourceFileContent) {MappingDelta = currentDelta});
                        currentSourcePosition += (uint) gapSize;
                    }
                }

                // A range at the same start as a preceding removal takes that removal's delta
                // rather than the one the removal already changed.
                if (previousRange != null && range.SourceStartOffset == previousRange.SourceStartOffset && previousRange is CilRemoveDataRange)
                    range.MappingDelta = previousRange.MappingDelta;
                else
                    range.MappingDelta = currentDelta;

                // Only removals consume source bytes; inserts leave the source position where it
                // is.
                if (range is CilRemoveDataRange)
                    currentSourcePosition = range.SourceEndOffset;

                currentDelta += range.GetDeltaAdjustment();
                finalRanges.Add(range);
                previousRange = range;
            }

            // Copies the tail after the last change.
            if (currentSourcePosition < _sourceFileContent.Length)
                finalRanges.Add(new CilCopyDataRange(currentSourcePosition, (uint) _sourceFileContent.Length - currentSourcePosition, _sourceFileContent) {MappingDelta = currentDelta});

            return new CilManipulatedFileRanges(finalRanges);
        }
    }
}
