/*
 * Maps each key to a DistinctLinkedList of values, created on the first Add for that key. Get
 * returns an empty array for an unknown key instead of failing. Remove deletes values whose
 * CompareTo reports equality.
 */
using System.Collections.Generic;

namespace nCrunch.Common
{
	public class DistinctListDictionary<TKey, TValue> where TValue : System.IComparable
	{
		private Dictionary<TKey, DistinctLinkedList<TValue>> moLists = new Dictionary<TKey, DistinctLinkedList<TValue>>();

		public DistinctListDictionary()
		{
		}

		public IEnumerable<TValue> Get( TKey key )
		{
			DistinctLinkedList<TValue> oValue;

			if( !moLists.TryGetValue( key, out oValue ) )
				return new TValue[ 0 ];

			return oValue;
		}

		public void Add( TKey key, TValue value )
		{
			DistinctLinkedList<TValue> oValue;
			
			if( !moLists.TryGetValue( key, out oValue ) )
			{
				oValue = new DistinctLinkedList<TValue>();

				moLists[ key ] = oValue;
			}
			
			oValue.AddOrReplace( value );
		}

		public void Remove( TKey key, TValue value )
		{
			DistinctLinkedList<TValue> oValue;

			if( moLists.TryGetValue( key, out oValue ) )
				oValue.RemoveWhere( v => v.CompareTo( value ) == 0 );
		}

		public void Clear()
		{
			moLists.Clear();
		}
	}
}
