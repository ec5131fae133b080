using System;

namespace nCrunch.Common.Serialization
{
    /// <summary>
    /// Indicates that the value of the attributed field should also be deduped in serialization
    /// requests
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class CacheForSerializationAttribute : Attribute
    {
    }
}
