/*
 * Yields a type's own custom attributes, then those of each base type in turn. When the current
 * type's enumerator runs out, MoveNext resolves the base type and continues with its attributes,
 * looping past types that have none. The walk stops when no base type resolves or when the base is
 * System.Object, whose attributes are never yielded. Reset is not supported, since the starting
 * type is overwritten.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.CustomAttributes
{
	public struct CilInheritingTypeCustomAttributeEnumerator : IEnumerator<CilCustomAttribute>
	{
		private CilCustomAttributeEnumerator _currentEnumerator;
		private CilTypeDefinition _currentType;

		public CilInheritingTypeCustomAttributeEnumerator(CilCustomAttributeTable customAttributeTable, CilHasCustomAttributeCodedIndex parent, CilTypeDefinition type)
		{
			_currentEnumerator = customAttributeTable.GetCustomAttributes(parent);
			_currentType = type;
		}

		public CilCustomAttribute Current
		{
			get { return _currentEnumerator.Current; }
		}

		object IEnumerator.Current
		{
			get
			{
				CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
				return Current;
			}
		}

		public void Dispose()
		{
		}

		public bool MoveNext()
		{
			while (!_currentEnumerator.MoveNext())
			{
				var baseType = _currentType.ResolveBaseType();
				if (!baseType.HasValue || baseType.Value.IsSystemObject)
					return false;

				_currentType = baseType.Value;
				_currentEnumerator = _currentType.CustomAttributes.GetEnumerator();
			}
			return true;
		}

		public void Reset()
		{
			throw new NotSupportedException();
		}
	}
}
