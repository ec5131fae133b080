using System;
using System.Collections.Generic;

namespace nCrunch.Common
{
	/// <summary>
	/// Compares values by a key taken from each, e.g. tests by their TestName; the key's own
	/// equality and hash code decide.
	/// </summary>
	public class LambdaEqualityComparer<T> : IEqualityComparer<T>
	{
		private readonly Func<T, object> _keySelector;

		public LambdaEqualityComparer(Func<T, object> keySelector)
		{
			_keySelector = keySelector;
		}

		public bool Equals(T x, T y)
		{
			return object.Equals(_keySelector(x), _keySelector(y));
		}

		public int GetHashCode(T obj)
		{
			var key = _keySelector(obj);
			return key == null ? 0 : key.GetHashCode();
		}
	}
}
