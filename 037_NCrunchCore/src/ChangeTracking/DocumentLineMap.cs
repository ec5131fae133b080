/*
 * Line-level view of DocumentDiffMap that exposes the protected lookup and mapping under line
 * names, and is itself marked serializable.
 */
using System;

namespace nCrunch.Core.ChangeTracking
{
    [Serializable]
    public class DocumentLineMap : DocumentDiffMap
    {
        public DocumentLineMap(int fromSize, int toSize) : base(fromSize, toSize)
        {
        }

        public int GetUpdatedLineForLine(int lineIndex)
        {
            return GetUpdatedIndexForIndex(lineIndex);
        }

        public void MapLine(int originalLineIndex, int newLineIndex)
        {
            MapIndex(originalLineIndex, newLineIndex);
        }
    }
}
