using System;

// ReSharper disable once InconsistentNaming
namespace Microsoft.CodeAnalysis
{
    // ReSharper disable once UnusedType.Global
    internal sealed class EmbeddedAttribute : Attribute;
}

// ReSharper disable once CheckNamespace
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler emits references to these attributes when nullable annotations are used.
    /// Defining them internally lets this assembly compile where the runtime does not supply them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    // ReSharper disable once UnusedType.Global
    internal sealed class NullableContextAttribute : Attribute
    {
        public NullableContextAttribute(byte flag)
        {
            Flag = flag;
        }

        // ReSharper disable once MemberCanBePrivate.Global
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        // ReSharper disable once InconsistentNaming
        public byte Flag { get; }
    }

    // ReSharper disable once UnusedType.Global
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// A single flag is stored as a one-element array. That one value applies to the whole
        /// annotated type.
        /// </summary>
        public NullableAttribute(byte flag)
        {
            NullableFlags = [flag];
        }

        /// <summary>
        /// The caller's array is stored as it is, without being copied.
        /// </summary>
        public NullableAttribute(byte[] flags)
        {
            NullableFlags = flags;
        }

        // ReSharper disable once MemberCanBePrivate.Global
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        // ReSharper disable once InconsistentNaming
        public byte[] NullableFlags { get; }
    }
}
