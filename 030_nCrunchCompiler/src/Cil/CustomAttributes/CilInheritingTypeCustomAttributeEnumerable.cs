/*
 * Describes the custom attributes of a type together with those of its base types. It keeps the
 * module, the type's HasCustomAttribute index and the type, and each GetEnumerator creates a new
 * inheriting enumerator from them. Non-generic enumeration checks the boxing restriction before
 * returning.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.CustomAttributes
{
	public struct CilInheritingTypeCustomAttributeEnumerable : IEnumerable<CilCustomAttribute>
	{
		private readonly CilHasCustomAttributeCodedIndex _parent;
		private readonly CilModule _module;
		private readonly CilTypeDefinition _type;

		public CilInheritingTypeCustomAttributeEnumerable(CilModule module, CilHasCustomAttributeCodedIndex parent, CilTypeDefinition type)
		{
			_parent = parent;
			_module = module;
			_type = type;
		}

		public CilInheritingTypeCustomAttributeEnumerator GetEnumerator()
		{
			return new CilInheritingTypeCustomAttributeEnumerator(_module.CustomAttributeTable, _parent, _type);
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
