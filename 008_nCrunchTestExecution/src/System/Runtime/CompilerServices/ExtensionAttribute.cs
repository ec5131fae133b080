/*
 * Defines the attribute C# compilers emit to mark extension methods.
 */
namespace System.Runtime.CompilerServices
{
    public class ExtensionAttribute : Attribute { }
}
