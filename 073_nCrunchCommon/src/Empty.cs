/*
 * Shared, preallocated zero-length array and list for any element type.
 */
using System.Collections.Generic;

namespace nCrunch.Common
{
	public static class Empty<T>
	{
		public static readonly T[] Array = new T[0];

		public static readonly List<T> List = new List<T>(0);
	}
}
