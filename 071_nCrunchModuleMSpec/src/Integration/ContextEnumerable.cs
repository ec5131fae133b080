/*
 * Presents a sequence of reflected contexts as a typed enumerable that yields each context's
 * Target cast to T. The nested enumerator wraps the enumerator of _contexts and forwards MoveNext,
 * Reset and Dispose, so items come lazily in the source's order.
 */
using System.Collections;
using System.Collections.Generic;

namespace nCrunch.Module.MSpec.Integration
{
	public class ContextEnumerable<T> : IEnumerable<T>
	{
		/// <summary>
		/// There is no setter here, so this must be assigned by reflection before GetEnumerator
		/// runs. If it is null, creating the enumerator throws.
		/// </summary>
		protected IEnumerable<ReflectedContext> _contexts;

		public IEnumerator<T> GetEnumerator()
		{
			return new ContextEnumerator<T>(_contexts);
		}

		private class ContextEnumerator<T> : IEnumerator<T>
		{
			public ContextEnumerator(IEnumerable<ReflectedContext> contexts)
			{
				_enumerator = contexts.GetEnumerator();
			}

			public void Dispose()
			{
				_enumerator.Dispose();
			}

			public bool MoveNext()
			{
				return _enumerator.MoveNext();
			}

			public void Reset()
			{
				_enumerator.Reset();
			}

			public T Current
			{
				// The cast throws InvalidCastException when Target is not a T.
				get { return (T)_enumerator.Current.Target; }
			}

			object IEnumerator.Current
			{
				get { return Current; }
			}

			private IEnumerator<ReflectedContext> _enumerator;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
