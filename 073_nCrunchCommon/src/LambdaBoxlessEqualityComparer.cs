/*
 * Equality comparer that applies a supplied equality delegate to typed values.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Common
{
	public class LambdaBoxlessEqualityComparer<T> : IEqualityComparer<T>
	{
		private readonly Func<T, T, bool> _comparisonFunction;

		public LambdaBoxlessEqualityComparer(Func<T, T, bool> comparisonFunction)
		{
			_comparisonFunction = comparisonFunction;
		}

		public bool Equals(T x, T y)
		{
			return _comparisonFunction.Invoke(x, y);
		}

		public int GetHashCode(T obj)
		{
			// Hashing ignores the delegate, so values the delegate calls equal must still share a
			// hash code.
			return obj.GetHashCode();
		}
	}
}
