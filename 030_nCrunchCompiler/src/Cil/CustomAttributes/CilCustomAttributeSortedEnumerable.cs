/*
 * Type-ordered view over one parent's custom attributes. It keeps a copy of the unsorted
 * enumerator and passes it to a new sorted enumerator on each GetEnumerator call. Non-generic
 * enumeration checks the boxing restriction first.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.CustomAttributes
{
	public struct CilCustomAttributeSortedEnumerable : IEnumerable<CilCustomAttribute>
	{
		private CilCustomAttributeEnumerator _enumerator;
		
		public CilCustomAttributeSortedEnumerable(CilCustomAttributeEnumerator enumerator)
		{
			_enumerator = enumerator;
		}

		public CilSortedCustomAttributeEnumerator GetEnumerator()
		{
			return new CilSortedCustomAttributeEnumerator(_enumerator);
		}

		IEnumerator<CilCustomAttribute> IEnumerable<CilCustomAttribute>.GetEnumerator()
		{
			return GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
			return GetEnumerator();
		}
	}
}
