/*
 * Identifies a control flow line by a line offset relative either to a scope or to one data point
 * inside a scope. The scope-relative constructor stores ushort.MaxValue as the data point index,
 * and IsRelativeToDataPoint reads that marker back to tell the two forms apart. Fields are laid
 * out sequentially with 1-byte packing, and equality compares scope, data point index and offset.
 */
using System.Runtime.InteropServices;

namespace nCrunch.Compiler.RuntimeDataInspection
{
    [System.Serializable]
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct RdiControlFlowLineDurableId
    {
        public static readonly RdiControlFlowLineDurableId Empty;

        private readonly RdiScopeDurableId _scopeId;
        private readonly ushort _dataPointIndex;
        private readonly short _offsetInLines;

        public RdiControlFlowLineDurableId(RdiScopeDurableId relativeToScope, short offsetInLines)
        {
            _scopeId = relativeToScope;
            // ushort.MaxValue marks this id as relative to the scope rather than to a data point.
            _dataPointIndex = ushort.MaxValue;
            _offsetInLines = offsetInLines;
        }

        public RdiControlFlowLineDurableId(RdiDataPointDurableId relativeToDataPoint, short offsetInLines)
        {
            _scopeId = relativeToDataPoint.ScopeId;
            _dataPointIndex = relativeToDataPoint.DataPointIndex;
            _offsetInLines = offsetInLines;
        }

        public override bool Equals(object obj)
        {
            var other = (RdiControlFlowLineDurableId) obj;
            return (_scopeId == other._scopeId) && (_dataPointIndex == other._dataPointIndex) && (_offsetInLines == other._offsetInLines);
        }

        public bool Equals(RdiControlFlowLineDurableId other)
        {
            return (_scopeId == other._scopeId) && (_dataPointIndex == other._dataPointIndex) && (_offsetInLines == other._offsetInLines);
        }

        /// <summary>
        /// The line offset is left out of the hash, so ids that differ only in offset share a hash
        /// code while Equals still tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            return _scopeId.GetHashCode() ^ (_dataPointIndex << 16);
        }

        public static bool operator ==(RdiControlFlowLineDurableId objectA, RdiControlFlowLineDurableId objectB)
        {
            return objectA.Equals(objectB);
        }

        public static bool operator !=(RdiControlFlowLineDurableId objectA, RdiControlFlowLineDurableId objectB)
        {
            return !(objectA == objectB);
        }
        
        public override string ToString()
        {
            return _scopeId + "/" + _dataPointIndex + "/" + _offsetInLines;
        }

        public bool IsRelativeToDataPoint => _dataPointIndex != ushort.MaxValue;

        /// <summary>
        /// This is built even for a scope-relative id, where it carries ushort.MaxValue as its
        /// index, so check IsRelativeToDataPoint before using it.
        /// </summary>
        public RdiDataPointDurableId RelativeToDataPoint => new RdiDataPointDurableId(_scopeId, _dataPointIndex);

        public RdiScopeDurableId RelativeToScope => _scopeId;

        public int OffsetInLines => _offsetInLines;
    }
}
