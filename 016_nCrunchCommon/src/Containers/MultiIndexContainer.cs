/*
 * Lazily yields each stored reference whose key equals the item, by walking one bucket's chain in
 * the chosen index.
 */
using System.Collections.Generic;

namespace nCrunch.Common.Containers
{
	public partial class MultiIndexContainer<TContainedType>
	{
		public IEnumerable<TContainedType> FindIndex(object item, int index)
		{

			var list = _hashChains[index];
			// An empty table has no buckets, so this return also avoids a modulo by zero.
			if (list.Length == 0)
				yield break;

			// Masking the sign bit keeps the bucket non-negative; hash -5 becomes 2147483643
			// before the modulo.
			int bucketCode = (item.GetHashCode() & 0x7fffffff) % list.Length;
			for (HashKeyEntry key = list[bucketCode]; key != null; key = key.Next)
			{
				if (!key.Value.Equals(item))
					continue;

				yield return key.Reference;
			}
		}
	}
}
