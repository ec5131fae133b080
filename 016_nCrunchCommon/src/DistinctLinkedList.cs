/*
 * Wraps an IDistinctLinkedList and picks a small or large implementation by size. Construction
 * uses the large one for more than 100 initial items. AddOrReplace promotes a small list to the
 * large one once it holds more than 120, copying its contents across. Enumeration, counting and
 * removal delegate to whichever implementation is current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace nCrunch.Common
{
	public class DistinctLinkedList<T> : IEnumerable<T>, ICountedEnumerable<T> where T : IComparable
	{
		private IDistinctLinkedList<T> mrList;

		public DistinctLinkedList()
		{
			mrList = new SmallDistinctLinkedList<T>();
		}

		public DistinctLinkedList( IEnumerable<T> initialContents )
		{
			if( initialContents == null )
			{
				mrList = new SmallDistinctLinkedList<T>();
				return;
			}

			var crDistinctLinkedList = initialContents as IDistinctLinkedList<T>;
			
			var nInitialContentsCount = crDistinctLinkedList != null ? crDistinctLinkedList.Count() : initialContents.Count();

			if( nInitialContentsCount > 100 )
				mrList = new LargeDistinctLinkedList<T>( initialContents );
			else
				mrList = new SmallDistinctLinkedList<T>( initialContents );
		}

		public IEnumerator<T> GetEnumerator()
		{
			return mrList.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return mrList.GetEnumerator();
		}

		public void AddOrReplace( T obj )
		{
			// Example: a list built from 50 items stays small until it reaches 121 items. The next
			// AddOrReplace then rebuilds it as the large variant.
			if( ( mrList is SmallDistinctLinkedList<T> ) && ( mrList.Count() > 120 ) )
				mrList = new LargeDistinctLinkedList<T>( mrList );

			mrList.InsertOrReplace( obj );
		}

		public void AddFast( T obj )
		{
			// Unlike AddOrReplace, this calls Insert rather than InsertOrReplace and never
			// promotes a small list.
			mrList.Insert( obj );
		}

		public int Count
		{
			get { return mrList.Count(); }
		}

		public void RemoveWhere( Func<T,bool> func )
		{
			mrList.Remove( func );
		}

		public override string ToString()
		{
			// Joins items with bare commas, e.g. "1,2,3". An empty list yields an empty string.
			StringBuilder b = new StringBuilder();

			bool bFirst = true;

			foreach( var v in mrList )
			{
				if( bFirst )
				{
					bFirst = false;
				}
				else
				{
					b.Append( "," );
				}

				b.Append( v.ToString() );
			}

			return b.ToString();
		}
	}
}
