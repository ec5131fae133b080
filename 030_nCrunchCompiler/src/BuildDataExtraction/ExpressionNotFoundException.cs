/*
 * An exception type that only passes its message to the base.
 */
using System;

namespace nCrunch.Compiler.BuildDataExtraction
{
    public class ExpressionNotFoundException : Exception
    {
        public ExpressionNotFoundException(string message) : base(message)
        {
        }
    }
}
