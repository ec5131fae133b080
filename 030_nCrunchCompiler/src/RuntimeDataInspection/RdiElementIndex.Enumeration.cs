using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Common;

namespace nCrunch.Compiler.RuntimeDataInspection
{
    /// <summary>
    /// Used by the ObjectReferenceQueue to group requests together that occur at the same instruction. This allows
    /// for faster lookup as it's possible to limit the search to just the occurence of a reference at a particular
    /// point in an assembly's code.
    /// </summary>
    public partial class RdiElementIndex<TElementType> where TElementType : struct
    {
        /// <summary>
        /// Elements start at position 1 because position 0 is reserved to mean "no elements" in the
        /// marker lookup.
        /// </summary>
        public IEnumerable<TElementType> GetAllElements()
        {
            for (int i = 1; i <= Count; ++i)
                yield return _elements[i].Element;
        }

        public IEnumerable<TElementType> GetElementsForCoverageMarkerIndex(int coverageMarkerIndex)
        {
            // A stored position of 0 means this marker has no elements.
            int firstElementIndexPosition = _elementPositionsByCoverageMarkerIndex[coverageMarkerIndex];
            if (firstElementIndexPosition == 0)
                yield break;

            // Elements for one marker may lie between those of other markers, so the scan follows
            // the marker's chain through each element's next position; 0 ends it.
            for (int i = firstElementIndexPosition; i > 0; i = _elements[i].NextElementPosition)
            {
                IndexedRdiElement element = _elements[i];

                yield return element.Element;
            }
        }
    }
}
