using System;

namespace nCrunch.Common.ContractAttributes
{
    /// <summary>
    /// Marks a method that has no side effects: calling it only computes its result.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class PureAttribute : Attribute
    {
    }
}
