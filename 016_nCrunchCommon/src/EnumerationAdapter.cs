/*
 * Wraps an existing enumerator as an IEnumerable for use in foreach. Both GetEnumerator methods
 * return that same instance, so enumeration proceeds only once.
 */
using System.Collections;
using System.Collections.Generic;

namespace nCrunch.Common
{
    public struct EnumerationAdapter<T> : IEnumerable<T>
    {
        private readonly IEnumerator<T> _enumerator;

        public EnumerationAdapter(IEnumerator<T> enumerator)
        {
            _enumerator = enumerator;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _enumerator;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _enumerator;
        }
    }
}
