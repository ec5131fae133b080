/*
 * Defines the attribute type the C# compiler uses to mark extension methods.
 */
namespace System.Runtime.CompilerServices;

public class ExtensionAttribute : Attribute { }
