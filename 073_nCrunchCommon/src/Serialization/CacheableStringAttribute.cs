using System;

namespace nCrunch.Common.Serialization
{
    /// <summary>
    /// Marks a string field that its type writes with SerializeCacheableString, so repeated values
    /// travel once and are referenced afterwards.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class CacheableStringAttribute : Attribute
    {
    }
}
