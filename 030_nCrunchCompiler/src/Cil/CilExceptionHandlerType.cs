/*
 * Numbers the kinds of handler clause a CIL exception-handling section can hold.
 */
namespace nCrunch.Compiler.Cil
{
    using System;

    [Flags]
    public enum CilExceptionHandlerType : ushort
    {
        ExceptionClause,
        FilterClause,
        FinallyClause = 2,
        FaultClause = 4,
    }
}
