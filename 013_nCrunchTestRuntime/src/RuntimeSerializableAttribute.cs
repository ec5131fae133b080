using System;

namespace nCrunch.TestRuntime
{
    /// <summary>
    /// Marks a runtime type for the product's binary serializer, which matches this attribute by
    /// name because the runtime cannot reference the serializer's assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public sealed class RuntimeSerializableAttribute : Attribute
    {
    }
}
