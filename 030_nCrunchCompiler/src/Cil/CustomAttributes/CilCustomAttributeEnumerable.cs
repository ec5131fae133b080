/*
 * Lightweight view over the custom attributes attached to one parent, which is identified by a
 * HasCustomAttribute coded index. The module's custom attribute table does the enumeration. The
 * typed GetEnumerator returns a struct, so foreach does not box it, and the non-generic path calls
 * the boxing restriction check first. Sort wraps the same enumerator in a view ordered by
 * attribute type.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.CustomAttributes
{
	public struct CilCustomAttributeEnumerable : IEnumerable<CilCustomAttribute>
	{
		private readonly CilHasCustomAttributeCodedIndex _parent;
		private readonly CilModule _module;

		public CilCustomAttributeEnumerable(CilModule module, CilHasCustomAttributeCodedIndex parent)
		{
			_parent = parent;
			_module = module;
		}

		public CilCustomAttributeEnumerator GetEnumerator()
		{
			return _module.CustomAttributeTable.GetCustomAttributes(_parent);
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

		public CilCustomAttributeSortedEnumerable Sort()
		{
			return new CilCustomAttributeSortedEnumerable(GetEnumerator());
		}
	}
}
