/*
 * Pairs an element value with the coverage marker index it was found under, as yielded by range
 * queries.
 */
using System;

namespace nCrunch.Compiler.RuntimeDataInspection
{
	public struct MarkedRdiElement<TElementType> where TElementType : struct
	{
		public readonly TElementType Element;
		public readonly Int32 CoverageMarkerIndex;

		public MarkedRdiElement(TElementType element, Int32 coverageMarkerIndex)
		{
			Element = element;
			CoverageMarkerIndex = coverageMarkerIndex;
		}
	}
}
