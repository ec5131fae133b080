/*
 * Yields a method's own custom attributes, then those of each overridden method up the base type
 * chain. MoveNext drains the current per-method enumerator. When that enumerator is empty, it asks
 * tryGetNextMethod for the next method and replaces both fields, looping past methods that have no
 * attributes. Reset is not supported, because the starting method is overwritten as enumeration
 * moves on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.CustomAttributes
{
	public struct CilInheritingMethodCustomAttributeEnumerator : IEnumerator<CilCustomAttribute>
	{
		private CilCustomAttributeEnumerator _currentEnumerator;
		private CilMethodDefinition _currentMethod;
		/// <summary>
		/// Computed once from the starting method, then converted into a full id within each base
		/// type to find the matching method there.
		/// </summary>
		private ulong _partialMethodId;

		public CilInheritingMethodCustomAttributeEnumerator(CilCustomAttributeTable customAttributeTable, CilHasCustomAttributeCodedIndex parent, CilMethodDefinition method)
		{
			_currentEnumerator = customAttributeTable.GetCustomAttributes(parent);
			_currentMethod = method;
			_partialMethodId = method.GetPartialId();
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

		/// <summary>
		/// Returns null when the current method is not an override or no base type remains. Base
		/// types without a matching method are skipped, and the search continues upward until one
		/// has it.
		/// </summary>
		private CilMethodDefinition? tryGetNextMethod()
		{
			// Checked on the method found most recently, so the walk ends at the first declaration
			// that does not itself override.
			if (!_currentMethod.IsOverridingMethod)
				return null;

			CilTypeDefinition? currentType = _currentMethod.ResolveDeclaringType();
			CilMethodDefinition? currentMethod;

			do
			{
				currentType = currentType.Value.ResolveBaseType();

				if (!currentType.HasValue)
					return null;

				currentMethod = currentType.Value.Module.MethodDefTable.GetMethodById(CilMethodDefinition.ConvertPartialIdToId(_partialMethodId, currentType.Value));
			} while (!currentMethod.HasValue);

			return currentMethod;
		}

		public bool MoveNext()
		{
			while (!_currentEnumerator.MoveNext())
			{
				var nextMethod = tryGetNextMethod();

				if (!nextMethod.HasValue)
					return false;

				_currentMethod = nextMethod.Value;
				_currentEnumerator = _currentMethod.CustomAttributes.GetEnumerator();
			}
			return true;
		}

		public void Reset()
		{
			throw new NotSupportedException();
		}
	}
}
