/*
 * Enumerates the methods of a type and then those of each base type in turn, moving up through
 * ResolveBaseType until it returns null. Every method of the start type is yielded. In base types,
 * an inheritable method is dropped when a more derived type in the chain defines a method with the
 * same id, so an override hides the base version.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;
namespace nCrunch.Compiler.Cil.Methods
{
	public struct CilMethodsWithInheritanceEnumerable: IEnumerable<CilMethodDefinition>
	{
		private readonly CilTypeDefinition _startType;

		public CilMethodsWithInheritanceEnumerable(CilTypeDefinition cilTypeDefinition)
		{
			_startType = cilTypeDefinition;
		}

		public CilMethodsWithInheritanceEnumerator GetEnumerator()
		{
			return new CilMethodsWithInheritanceEnumerator(_startType);
		}

		IEnumerator<CilMethodDefinition> IEnumerable<CilMethodDefinition>.GetEnumerator()
		{
			CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
			return GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
			return GetEnumerator();
		}
	}

	public struct CilMethodsWithInheritanceEnumerator: IEnumerator<CilMethodDefinition>
	{
		private readonly CilTypeDefinition _startType;
		private CilTypeDefinition _currentType;
		private CilTableEnumerator<CilMethodDefinition> _currentEnumerator;

		public CilMethodsWithInheritanceEnumerator(CilTypeDefinition startType)
		{
			// Types are compared by RowAddress to tell whether the current type is still the start
			// type.
			_startType = (_currentType = startType);
			_currentEnumerator = _startType.Methods.GetEnumerator();
		}

		public CilMethodDefinition Current
		{
			get
			{
				return _currentEnumerator.Current;
			}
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
			while (true)
			{
				if (_currentEnumerator.MoveNext())
				{
					var currentMethod = _currentEnumerator.Current;

					if (_currentType.RowAddress != _startType.RowAddress)
					{
						// Virtual methods, and methods with both special-name flags, get the
						// override check; any other base-type method is yielded without one.
						var isInheritable = currentMethod.IsVirtual || (currentMethod.IsSpecialName && currentMethod.IsRuntimeSpecialName);

						if (isInheritable)
						{
							var partialMethodId = currentMethod.GetPartialId();

							var scannerType = _startType;
							var isOverridden = false;

							// Checks every type from the start type down to, but not including,
							// the current type. For C : B : A, a method of A is checked against C,
							// then against B.
							while (scannerType.RowAddress != _currentType.RowAddress)
							{
								var overrideSearchMethodId = CilMethodDefinition.ConvertPartialIdToId(partialMethodId, scannerType);
								var possibleOverride = scannerType.Module.MethodDefTable.GetMethodById(overrideSearchMethodId);

								if (possibleOverride != null)
								{
									isOverridden = true;
									break;
								}

								scannerType = scannerType.ResolveBaseType().Value;
							}

							if (isOverridden)
								continue;
						}
					}

					return true;
				}

				var maybeNextBaseType = _currentType.ResolveBaseType();
				if (maybeNextBaseType == null)
					return false;

				_currentType = maybeNextBaseType.Value;
				_currentEnumerator = _currentType.Methods.GetEnumerator();
			}
		}

		public void Reset()
		{
			throw new NotSupportedException();
		}
	}
}
