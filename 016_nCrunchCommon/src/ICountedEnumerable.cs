/*
 * An IEnumerable<T> that also exposes its element count as a property.
 */
using System.Collections.Generic;

namespace nCrunch.Common
{
    public interface ICountedEnumerable<T> : IEnumerable<T>
    {
        int Count { get; }      
    }
}
