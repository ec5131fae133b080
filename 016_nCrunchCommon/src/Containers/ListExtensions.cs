/*
 * Lazily pairs each element with its zero-based position; the counter advances only as the caller
 * enumerates.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Common.Containers
{
	public static class ListExtensions
	{
		public static IEnumerable<T2> ZipWithIndex<T, T2>(this IEnumerable<T> items, Func<T, int, T2> projection)
		{
			int index = 0;
			foreach (var item in items)
			{
				yield return projection(item, index);
				index++;
			}
		}
	}
}
