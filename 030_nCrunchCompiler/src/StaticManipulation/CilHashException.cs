/*
 * Raised when computing a method's impact hash fails.
 */
using System;

namespace nCrunch.Compiler.StaticManipulation
{
    public class CilHashException : Exception
    {
        public CilHashException(string message) : base(message) { }
    }
}
