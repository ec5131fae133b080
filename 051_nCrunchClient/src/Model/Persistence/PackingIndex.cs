/*
 * Maps each item of a fixed array to its position and back, so items can be stored as small
 * integer ids. Only the array is serialized; the reverse dictionary is rebuilt on load through
 * initialise.
 */
using System.Collections.Generic;
using nCrunch.Common.Serialization;

namespace nCrunch.Client.Model.Persistence
{
	public class PackingIndex<IndexType> : ISelfSerializable
	{
		private IndexType[] _allItemsInIndex;
		private Dictionary<IndexType, int> _indexIdsByItem;

		public void Serialize(SerializationContext context)
		{
			context.Serializer.SerializeKnownType<IndexType[]>(context, _allItemsInIndex, false, true);
		}

		public void Deserialize(DeserializationContext context)
		{
			initialise(context.Serializer.DeserializeKnownType<IndexType[]>(context, false, true));
		}

		public PackingIndex(IndexType[] allItemsInIndex)
		{
			initialise(allItemsInIndex);
		}

		private void initialise(IndexType[] allItemsInIndex)
		{
			_allItemsInIndex = allItemsInIndex;
			// Duplicate items make Add throw, so the array must hold distinct items.
			_indexIdsByItem = new Dictionary<IndexType, int>(allItemsInIndex.Length);
			for(int n = 0; n < _allItemsInIndex.Length; n++)
				_indexIdsByItem.Add(_allItemsInIndex[n], n);

			// Based on the item count rather than the highest id.
			MaxBitsRequiredInItemStorage = BitCounter.GetBitsRequiredToStoreValue((uint)_allItemsInIndex.Length);
		}

		public int GetIndexIdForItem(IndexType item)
		{
			int id;
			// Unknown items give -1.
			return _indexIdsByItem.TryGetValue(item, out id) ? id : -1;
		}

		public IndexType GetItemByIndexId(int id)
		{
			// An id outside the array throws IndexOutOfRangeException.
			return _allItemsInIndex[id];
		}

		public IndexType[] Items { get { return _allItemsInIndex; } }

		public int MaxBitsRequiredInItemStorage { get; private set; }
	}
}
