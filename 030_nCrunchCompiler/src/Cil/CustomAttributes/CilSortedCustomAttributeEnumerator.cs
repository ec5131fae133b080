/*
 * Returns one parent's custom attributes in ascending order of attribute type impact id, without a
 * buffer. Each MoveNext resets the source and scans every attribute, keeping the smallest id
 * strictly above the one returned last. A full pass therefore costs n scans of n entries.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.CustomAttributes
{
	public struct CilSortedCustomAttributeEnumerator : IEnumerator<CilCustomAttribute>
	{
		private CilCustomAttributeEnumerator _sourceEnumerator;
		private ulong _currentAttributeTypeId;
		private CilCustomAttribute? _currentAttribute;

		public CilSortedCustomAttributeEnumerator(CilCustomAttributeEnumerator sourceEnumerator)
		{
			_sourceEnumerator = sourceEnumerator;
			_currentAttributeTypeId = 0;
			_currentAttribute = null;
		}

		public CilCustomAttribute Current
		{
			// Meaningful only after MoveNext returned true; at any other time the nullable is
			// empty and reading Value throws.
			get { return _currentAttribute.Value; }
		}

		object IEnumerator.Current
		{
			get
			{
				CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
				return _currentAttribute;
			}
		}

		public void Dispose()
		{
		}

		public bool MoveNext()
		{
			_sourceEnumerator.Reset();
			
			var matchingAttributeTypeId = ulong.MaxValue;
			_currentAttribute = null;
			// The comparisons are strict, so with ids 7, 3, 7 the calls return 3, then the first
			// 7, then false; only the first attribute of each repeated id is yielded. Because the
			// start value is zero, only ids above zero qualify.
			var biggerThanThis = _currentAttributeTypeId;
			while(_sourceEnumerator.MoveNext())
			{
				var customAttribute = _sourceEnumerator.Current;
				var customAttributeTypeId = customAttribute.GetAttributeTypeImpactId();
				if (customAttributeTypeId <= biggerThanThis)
					continue;

				if (customAttributeTypeId >= matchingAttributeTypeId)
					continue;

				_currentAttributeTypeId = matchingAttributeTypeId = customAttributeTypeId;
				_currentAttribute = customAttribute;
			}

			return _currentAttribute.HasValue;
		}

		public void Reset()
		{
			_sourceEnumerator.Reset();
		}
	}
}
