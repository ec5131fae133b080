/*
 * Declares the attribute type used to mark C# extension methods, in its standard namespace.
 */
using System;

namespace System.Runtime.CompilerServices
{
    public class ExtensionAttribute : Attribute
    {
    }
}
