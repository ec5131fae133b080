using System;

namespace nCrunch.Common.Annotations
{
	/// <summary>
	/// Marks a value that is never null. Read by code inspection only; it has no effect at run time.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Delegate | AttributeTargets.Field | AttributeTargets.Event)]
	public sealed class NotNullAttribute : Attribute
	{
	}

	/// <summary>
	/// Marks a value that may be null. Read by code inspection only; it has no effect at run time.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Delegate | AttributeTargets.Field | AttributeTargets.Event)]
	public sealed class CanBeNullAttribute : Attribute
	{
	}
}
