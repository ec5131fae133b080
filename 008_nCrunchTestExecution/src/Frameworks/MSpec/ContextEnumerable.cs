/*
 * Presents a sequence of ReflectedContext values as a typed sequence by casting each context's
 * Target to T during enumeration.
 */
using System.Collections;
using System.Collections.Generic;

namespace nCrunch.TestExecution.Frameworks.MSpec
{
    public class ContextEnumerable<T> : IEnumerable<T>
    {
        /// <summary>
        /// This class never sets it, so a derived type must assign it before enumeration; a null
        /// sequence makes GetEnumerator throw a NullReferenceException.
        /// </summary>
        protected IEnumerable<ReflectedContext> _contexts;

        public ContextEnumerable()
        {
        }

        public IEnumerator<T> GetEnumerator()
        {
            return new ContextEnumerator(_contexts);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private sealed class ContextEnumerator : IEnumerator<T>
        {
            private readonly IEnumerator<ReflectedContext> _inner;

            public ContextEnumerator(IEnumerable<ReflectedContext> contexts)
            {
                _inner = contexts.GetEnumerator();
            }

            public void Dispose()
            {
                _inner.Dispose();
            }

            public bool MoveNext()
            {
                return _inner.MoveNext();
            }

            public void Reset()
            {
                _inner.Reset();
            }

            public T Current
            {
                // The cast happens on every read, so a Target that is not a T throws
                // InvalidCastException here, not when the sequence is created.
                get { return (T)_inner.Current.Target; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }
        }
    }
}
