/*
 * Stores elements of a struct type against coverage marker indexes and transient ids for later
 * lookup. AddElement appends each element to a flat array and links it into its marker's chain
 * through first and last positions. It also records the element's position under the transient id
 * that the constructor's retriever reads from it. The two Get methods walk those chains in
 * insertion order. Position 0 stays empty and stands for end of chain or no element, which is why
 * Count is one less than the next free slot.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using nCrunch.Common.Serialization;

namespace nCrunch.Compiler.RuntimeDataInspection
{
	[Serializable]
	public partial class RdiElementIndex<TElementType> where TElementType : struct
	{
		private IndexedRdiElement[] _elements;
		private IndexedRdiElementPointer[] _elementPositionsByCoverageMarkerIndex;
		/// <summary>
		/// Maps a transient id to the element's position, where 0 means no element was added with
		/// that id.
		/// </summary>
		protected Int32[] _elementPositionsByTransientId;

		[Serializable]
		private struct IndexedRdiElement
		{
			public TElementType Element;
			public Int32 CoverageMarkerIndex;
			public Int32 NextElementPosition;
		}

		/// <summary>
		/// Only the constructor supplies the retriever; neither Serialize nor Deserialize carries
		/// it.
		/// </summary>
		[NonSerialized]
		private Func<TElementType, UInt32> _transientIdRetriever;

		public unsafe void Serialize(SerializationContext context)
		{
			context.Writer.Write(Count);
			context.Writer.Write(_elementPositionsByCoverageMarkerIndex.Length);
			fixed (IndexedRdiElementPointer* elementPositionsByCoverageMarkerIndexPtr = _elementPositionsByCoverageMarkerIndex)
			{
				context.Writer.Write(
					(Byte*)elementPositionsByCoverageMarkerIndexPtr,
					_elementPositionsByCoverageMarkerIndex.Length * Marshal.SizeOf(typeof(IndexedRdiElementPointer)));
			}
			context.Writer.Write(_elementPositionsByTransientId.Length);
			context.Writer.Write(_elementPositionsByTransientId);
			// Slot 0 and the filled slots are written, not the spare capacity. The element type is
			// generic, so its size comes from sizeof rather than Marshal.SizeOf.
			fixed (IndexedRdiElement* elementsPtr = _elements)
				context.Writer.Write((Byte*)elementsPtr, (Count + 1) * sizeof(IndexedRdiElement));
		}

		public unsafe void Deserialize(DeserializationContext context)
		{
			var count = context.Reader.ReadInt32();
			_elementPositionsByCoverageMarkerIndex = new IndexedRdiElementPointer[context.Reader.ReadInt32()];
			fixed (IndexedRdiElementPointer* elementPositionsByCoverageMarkerIndexPtr = _elementPositionsByCoverageMarkerIndex)
			{
				context.Reader.ReadBytes(
					(Byte*)elementPositionsByCoverageMarkerIndexPtr,
					_elementPositionsByCoverageMarkerIndex.Length * Marshal.SizeOf(typeof(IndexedRdiElementPointer)));
			}
			_elementPositionsByTransientId = context.Reader.ReadIntArray(context.Reader.ReadInt32());
			_elements = new IndexedRdiElement[count + 1];
			fixed (IndexedRdiElement* elementsPtr = _elements)
				context.Reader.ReadBytes((Byte*)elementsPtr, _elements.Length * sizeof(IndexedRdiElement));
			// Sets the append position after the loaded elements. The array is exactly full, so
			// the next AddElement doubles it.
			_nextElementIndex = count + 1;
		}

		private Int32 _nextElementIndex = 1;

		public RdiElementIndex(Int32 expectedElementCount, Int32 totalLinesOfCode, Func<TElementType, UInt32> transientIdRetriever)
		{
			// Both arrays get one extra slot for the reserved position 0, so 10 expected elements
			// give 11 slots each.
			_elementPositionsByTransientId = new Int32[expectedElementCount + 1];
			_elements = new IndexedRdiElement[expectedElementCount + 1];

			_elementPositionsByCoverageMarkerIndex = new IndexedRdiElementPointer[totalLinesOfCode];

			_transientIdRetriever = transientIdRetriever;
		}

		protected void AddElement(TElementType element, Int32 coverageMarkerIndex)
		{
			// When full, both arrays double together, which keeps the transient id map as long as
			// the element array. With 11 slots, the eleventh add grows them to 22.
			if (_elements.Length <= _nextElementIndex)
			{
				Array.Resize(ref _elements, _elements.Length*2);
				Array.Resize(ref _elementPositionsByTransientId, _elements.Length);
			}

			if (coverageMarkerIndex >= 0)
			{
				if (_elementPositionsByCoverageMarkerIndex[coverageMarkerIndex].FirstElementPosition == 0)
					_elementPositionsByCoverageMarkerIndex[coverageMarkerIndex].FirstElementPosition = _nextElementIndex;
				else
					_elements[_elementPositionsByCoverageMarkerIndex[coverageMarkerIndex].LastElementPosition].NextElementPosition = _nextElementIndex;
				_elementPositionsByCoverageMarkerIndex[coverageMarkerIndex].LastElementPosition = _nextElementIndex;
			}

			_elements[_nextElementIndex] = new IndexedRdiElement
			{
				Element = element,
				CoverageMarkerIndex = coverageMarkerIndex
			};

			// The transient id must be below the map's length, which follows the element array's
			// length. A later element with the same id overwrites the earlier position.
			_elementPositionsByTransientId[_transientIdRetriever(element)] = _nextElementIndex;

			_nextElementIndex++;
		}

		public IEnumerable<TElementType> GetElementsByCoverageMarkerIndex(Int32 coverageMarkerIndex)
		{
			// Markers beyond the table yield nothing. The iterator is lazy, so the chain is read
			// when it is enumerated, not when the method is called.
			if (coverageMarkerIndex >= _elementPositionsByCoverageMarkerIndex.Length)
				yield break;

			var line = _elementPositionsByCoverageMarkerIndex[coverageMarkerIndex].FirstElementPosition;
			while (line > 0)
			{
				var element = _elements[line];
				yield return element.Element;
				
				line = element.NextElementPosition;
			}
		}

		public IEnumerable<MarkedRdiElement<TElementType>> GetElementsByCoverageMarkerRange(Int32 coverageMarkerRangeStart, Int32 coverageMarkerRangeEnd)
		{
			var columnIndex = coverageMarkerRangeStart;
			// The range is half-open and clipped to the table: start 2 and end 5 over 3 markers
			// visits marker 2 only.
			while (columnIndex < Math.Min(coverageMarkerRangeEnd, _elementPositionsByCoverageMarkerIndex.Length))
			{
				var line = _elementPositionsByCoverageMarkerIndex[columnIndex].FirstElementPosition;
				while (line > 0)
				{
					var element = _elements[line];
					yield return new MarkedRdiElement<TElementType>(element.Element, columnIndex);
				
					line = element.NextElementPosition;
				}

				columnIndex++;
			}
		}

		public Int32 Count
		{
			get { return _nextElementIndex - 1; }
		}

		public Int32 TotalLinesOfCode
		{
			get { return _elementPositionsByCoverageMarkerIndex.Length; }
		}
	}
}
