/*
 * Records control-flow line ids per coverage marker and looks them up again by marker and outer
 * scope transient id. Entries sit in one flat array, and each marker keeps the first and last
 * positions of a chain linked through NextElementPosition. DeclareControlFlowLine appends in
 * constant time, and GetDurableId walks the chain in declaration order. Position 0 is never filled
 * and means end of chain, which is why Count is one less than the next free slot. The arrays are
 * copied to and from the stream as raw bytes and hashed the same way.
 */
using System;
using System.Runtime.InteropServices;
using nCrunch.Common;
using nCrunch.Common.Serialization;

namespace nCrunch.Compiler.RuntimeDataInspection
{
	public class RdiControlFlowLineIndex : ISelfSerializable
	{
		[Serializable]
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		private struct IndexedRdiControlFlowLine
		{
			public RdiControlFlowLineDurableId ControlFlowLineDurableId;
			public Int32 CoverageMarkerIndex;
			public UInt32 OuterScopeTransientId;
			public Int32 NextElementPosition;
		}

		private IndexedRdiControlFlowLine[] _elements;
		private IndexedRdiElementPointer[] _elementPositionsByCoverageMarkerIndex;
		private Int32 _nextElementIndex = 1;

		public RdiControlFlowLineIndex(Int32 totalLinesOfCode)
		{
			// Capacity starts 20% above the line count: 100 lines gives 120 slots. It doubles when
			// the next slot runs past the end.
			_elements = new IndexedRdiControlFlowLine[(Int32)(totalLinesOfCode * 1.2)];
			_elementPositionsByCoverageMarkerIndex = new IndexedRdiElementPointer[totalLinesOfCode];
		}

		private Int32 StoredCount
		{
			get { return Count + 1; }
		}

		public unsafe void Serialize(SerializationContext context)
		{
			var count = Count;
			var storedCount = count + 1;

			context.Writer.Write(count);
			context.Writer.Write(_elementPositionsByCoverageMarkerIndex.Length);
			// With no entries nothing follows the two counts, and Deserialize then leaves the
			// marker table zeroed, so every chain is empty.
			if (count > 0)
			{
				fixed (IndexedRdiElementPointer* elementPositionsByCoverageMarkerIndexPtr = _elementPositionsByCoverageMarkerIndex)
				{
					context.Writer.Write(
						(Byte*)elementPositionsByCoverageMarkerIndexPtr,
						_elementPositionsByCoverageMarkerIndex.Length * Marshal.SizeOf(typeof(IndexedRdiElementPointer)));
				}

				fixed (IndexedRdiControlFlowLine* elementPtr = _elements)
				{
					context.Writer.Write(
						(Byte*)elementPtr,
						storedCount * Marshal.SizeOf(typeof(IndexedRdiControlFlowLine)));
				}
			}
		}

		public unsafe void Deserialize(DeserializationContext context)
		{
			var count = context.Reader.ReadInt32();
			var storedCount = count + 1;

			_elementPositionsByCoverageMarkerIndex = new IndexedRdiElementPointer[context.Reader.ReadInt32()];
			_elements = new IndexedRdiControlFlowLine[storedCount];
			if (count > 0)
			{
				fixed (IndexedRdiElementPointer* elementPositionsByCoverageMarkerIndexPtr = _elementPositionsByCoverageMarkerIndex)
				{
					context.Reader.ReadBytes(
						(Byte*)elementPositionsByCoverageMarkerIndexPtr,
						_elementPositionsByCoverageMarkerIndex.Length * Marshal.SizeOf(typeof(IndexedRdiElementPointer)));
				}

				fixed (IndexedRdiControlFlowLine* elementPtr = _elements)
				{
					context.Reader.ReadBytes(
						(Byte*)elementPtr,
						_elements.Length * Marshal.SizeOf(typeof(IndexedRdiControlFlowLine)));
				}
			}
			// Restores the append position so that later declarations continue after the loaded
			// entries; with count 0 only the empty slot 0 exists.
			_nextElementIndex = count + 1;
		}

		public RdiControlFlowLineDurableId GetDurableId(Int32 coverageMarkerIndex, UInt32 outerScopeTransientId)
		{
			// Markers past the table return Empty rather than throwing. The same Empty comes back
			// when no entry in the chain matches the outer scope.
			if (coverageMarkerIndex >= _elementPositionsByCoverageMarkerIndex.Length)
				return RdiControlFlowLineDurableId.Empty;

			var line = _elementPositionsByCoverageMarkerIndex[coverageMarkerIndex].FirstElementPosition;
			while (line > 0)
			{
				var element = _elements[line];
				if (element.OuterScopeTransientId == outerScopeTransientId)
					return element.ControlFlowLineDurableId;

				line = element.NextElementPosition;
			}

			return RdiControlFlowLineDurableId.Empty;
		}

		public void DeclareControlFlowLine(Int32 coverageMarkerIndex, UInt32 outerScopeTransientId, RdiControlFlowLineDurableId controlFlowLineId)
		{
			if (_elements.Length < Count)
				Array.Resize(ref _elements, _elements.Length * 2);
			
			if (_elements.Length <= _nextElementIndex)
				Array.Resize(ref _elements, _elements.Length * 2);

			// A negative marker stores the entry without linking it into any chain, so
			// GetDurableId never returns it.
			if (coverageMarkerIndex >= 0)
			{
				// Example: two declarations for marker 5 land at positions 1 and 2. The first sets
				// First and Last to 1; the second links position 1 to 2 and moves Last to 2.
				if (_elementPositionsByCoverageMarkerIndex[coverageMarkerIndex].FirstElementPosition == 0)
					_elementPositionsByCoverageMarkerIndex[coverageMarkerIndex].FirstElementPosition = _nextElementIndex;
				else
					_elements[_elementPositionsByCoverageMarkerIndex[coverageMarkerIndex].LastElementPosition].NextElementPosition = _nextElementIndex;
				_elementPositionsByCoverageMarkerIndex[coverageMarkerIndex].LastElementPosition = _nextElementIndex;
			}

			var element = new IndexedRdiControlFlowLine
			{
				ControlFlowLineDurableId = controlFlowLineId,
				CoverageMarkerIndex = coverageMarkerIndex,
				OuterScopeTransientId = outerScopeTransientId
			};
			_elements[_nextElementIndex] = element;
			_nextElementIndex++;
		}

		public Int32 Count
		{
			get { return _nextElementIndex - 1; }
		}

		public Int32 TotalLinesOfCode
		{
			get { return _elementPositionsByCoverageMarkerIndex.Length; }
		}

		public unsafe void Hash(ref FNV64 hash)
		{
			// Hashes slot 0 plus every filled entry as raw bytes, so spare capacity past
			// StoredCount does not change the hash.
			fixed (IndexedRdiControlFlowLine* elementPtr = _elements)
			{
				hash.HashMemory(
					(Byte*)elementPtr,
					StoredCount * Marshal.SizeOf(typeof(IndexedRdiControlFlowLine)));
			}
		}
	}
}
