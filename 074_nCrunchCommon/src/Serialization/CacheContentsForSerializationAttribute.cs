using System;

namespace nCrunch.Common.Serialization
{
    /// <summary>
    /// Indicates that the contents of a mutable collection or array should also be deduped in serialization
    /// requests
    ///
    /// Usage note: empty Lists will not dedup because they represent a default unmutated instance.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class CacheContentsForSerializationAttribute : Attribute
    {
    }
}
