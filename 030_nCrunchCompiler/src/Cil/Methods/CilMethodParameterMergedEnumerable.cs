/*
 * Pairs a method's parameter type signatures with its Param table rows, one to one in order, and
 * hands them out as CilMethodParameter values. The enumerable holds both sources, and each
 * GetEnumerator call starts fresh enumerators over them. The struct enumerator advances both
 * sources together and stops as soon as either runs out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;
namespace nCrunch.Compiler.Cil.Methods
{
	public class CilMethodParameterMergedEnumerable: IEnumerable<CilMethodParameter>
	{
		private readonly CilSignatureTypes _parameterSignatures;
		private readonly CilTableSection<CilParam,CilModule> _parameterRows;

		public CilMethodParameterMergedEnumerable(CilSignatureTypes parameterSignatures, CilTableSection<CilParam, CilModule> parameterRows)
		{
			_parameterSignatures = parameterSignatures;
			_parameterRows = parameterRows;
		}

		/// <summary>
		/// Returns the struct enumerator directly so that foreach binds to it without boxing.
		/// </summary>
		public CilMethodParameterMergedEnumerator GetEnumerator()
		{
			return new CilMethodParameterMergedEnumerator(_parameterSignatures.GetEnumerator(), _parameterRows.GetEnumerator());
		}

		IEnumerator<CilMethodParameter> IEnumerable<CilMethodParameter>.GetEnumerator()
		{
			// Returning the struct enumerator through the interface boxes it, so this path checks
			// the boxing restriction first.
			CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
			return GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
			return GetEnumerator();
		}
	}

	public struct CilMethodParameter
	{
		public CilParam ParameterRow;
		public CilTypeSignature Signature;

		public CilMethodParameter(CilTypeSignature typeSignature, CilParam parameterRow)
		{
			ParameterRow = parameterRow;
			Signature = typeSignature;
		}
	}

	public struct CilMethodParameterMergedEnumerator: IEnumerator<CilMethodParameter>
	{
		CilTypeSignatureEnumerator _typeSignatureEnumerator;
		CilTableEnumerator<CilParam> _tableEnumerator;

		public CilMethodParameterMergedEnumerator(CilTypeSignatureEnumerator typeSignatureEnumerator, CilTableEnumerator<CilParam> tableEnumerator)
		{
			_typeSignatureEnumerator = typeSignatureEnumerator;
			_tableEnumerator = tableEnumerator;
		}

		public CilMethodParameter Current
		{
			get
			{
				// A new pair is built on each access from whatever both enumerators currently
				// hold.
				return new CilMethodParameter(_typeSignatureEnumerator.Current, _tableEnumerator.Current);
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
			// Signatures advance first, and the && skips the table move once signatures end.
			// Enumeration stops when either side has no more items, so surplus rows or surplus
			// signatures are never yielded.
			return (_typeSignatureEnumerator.MoveNext() && _tableEnumerator.MoveNext());
		}

		public void Reset()
		{
			throw new NotSupportedException();
		}
	}
}
