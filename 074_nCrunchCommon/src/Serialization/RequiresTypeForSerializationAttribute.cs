using System;

namespace nCrunch.Common.Serialization
{
    /// <summary>
    /// This attribute indicates to the serializer that the given type must be included in the serialization
    /// contract for any use-cases involving the attributed type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public class RequiresTypeForSerializationAttribute : Attribute
    {
        public RequiresTypeForSerializationAttribute(Type type)
        {
            // Every type named this way must be present in the contract whenever the attributed
            // type is used.
            Type = type;
        }

        public Type Type { get; private set; }
    }
}
