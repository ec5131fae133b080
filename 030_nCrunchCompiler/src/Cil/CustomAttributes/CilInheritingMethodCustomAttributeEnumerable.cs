/*
 * Describes the custom attributes of a method together with those on the methods it overrides in
 * its base types. It stores the module, the method's HasCustomAttribute index and the method
 * itself, and each GetEnumerator builds a fresh inheriting enumerator from them. The non-generic
 * path checks the boxing restriction before returning.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.CustomAttributes
{
	public struct CilInheritingMethodCustomAttributeEnumerable : IEnumerable<CilCustomAttribute>
	{
		private readonly CilHasCustomAttributeCodedIndex _parent;
		private readonly CilModule _module;
		private readonly CilMethodDefinition _method;

		public CilInheritingMethodCustomAttributeEnumerable(CilModule module, CilHasCustomAttributeCodedIndex parent, CilMethodDefinition method)
		{
			_parent = parent;
			_module = module;
			_method = method;
		}

		public CilInheritingMethodCustomAttributeEnumerator GetEnumerator()
		{
			return new CilInheritingMethodCustomAttributeEnumerator(_module.CustomAttributeTable, _parent, _method);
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
