using System.Collections.Generic;

namespace nCrunch.Common.Containers
{
    /// <summary>
    /// Lets a key/value pair be deconstructed, as in foreach (var (key, value) in dictionary);
    /// .NET Framework's KeyValuePair has no Deconstruct of its own.
    /// </summary>
    public static class KeyValuePairExtensions
    {
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}
