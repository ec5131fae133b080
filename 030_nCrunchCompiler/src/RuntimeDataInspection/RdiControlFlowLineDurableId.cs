/*
 * Identifies a control-flow line as a signed line offset from either a scope or a data point
 * within that scope. A data point index of UInt16.MaxValue marks the scope-relative form, which
 * IsRelativeToDataPoint tests. The packed sequential layout suits the raw byte copying done by the
 * owning index.
 */
using System;
using System.Runtime.InteropServices;

namespace nCrunch.Compiler.RuntimeDataInspection
{
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct RdiControlFlowLineDurableId
	{
		public static readonly RdiControlFlowLineDurableId Empty;

		private readonly RdiScopeDurableId _scopeId;
		private readonly UInt16 _dataPointIndex;
		private readonly Int16 _offsetInLines;

		public RdiControlFlowLineDurableId(RdiScopeDurableId relativeToScope, Int16 offsetInLines)
		{
			_scopeId = relativeToScope;
			// UInt16.MaxValue stands for 'no data point', so a real data point with that index
			// would read as scope-relative.
			_dataPointIndex = UInt16.MaxValue;
			_offsetInLines = offsetInLines;
		}

		public RdiControlFlowLineDurableId(RdiDataPointDurableId relativeToDataPoint, Int16 offsetInLines)
		{
			_scopeId = relativeToDataPoint.ScopeId;
			_dataPointIndex = relativeToDataPoint.DataPointIndex;
			_offsetInLines = offsetInLines;
		}

		public override Boolean Equals(Object obj)
		{
			var other = (RdiControlFlowLineDurableId)obj;
			return _scopeId == other._scopeId && _dataPointIndex == other._dataPointIndex && _offsetInLines == other._offsetInLines;
		}

		public Boolean Equals(RdiControlFlowLineDurableId other)
		{
			return _scopeId == other._scopeId && _dataPointIndex == other._dataPointIndex && _offsetInLines == other._offsetInLines;
		}

		public override Int32 GetHashCode()
		{
			// The line offset is not mixed in, so ids that differ only in offset share a hash code
			// but still compare unequal.
			return _scopeId.GetHashCode() ^ (_dataPointIndex << 16);
		}

		public static Boolean operator ==(RdiControlFlowLineDurableId objectA, RdiControlFlowLineDurableId objectB)
		{
			return objectA.Equals(objectB);
		}

		public static Boolean operator !=(RdiControlFlowLineDurableId objectA, RdiControlFlowLineDurableId objectB)
		{
			return !(objectA == objectB);
		}

		public override string ToString()
		{
			return _scopeId + "/" + _dataPointIndex + "/" + _offsetInLines;
		}

		public Boolean IsRelativeToDataPoint
		{
			get { return _dataPointIndex != UInt16.MaxValue; }
		}

		public RdiDataPointDurableId RelativeToDataPoint
		{
			// For a scope-relative id this yields a data point id whose index is UInt16.MaxValue.
			get { return new RdiDataPointDurableId(_scopeId, _dataPointIndex); }
		}

		public RdiScopeDurableId RelativeToScope
		{
			get { return _scopeId; }
		}

		public Int32 OffsetInLines
		{
			get { return _offsetInLines; }
		}
	}
}
