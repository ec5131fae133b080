/*
 * Holds a precomputed id for the async state machine attribute type, for id comparisons.
 */
namespace nCrunch.Compiler.Cil.Types
{
    public static class CilKnownTypeIds
    {
        public static readonly ulong ASyncStateMachineAttribute = CilTypeIdGenerator.GenerateTypeId("System.Runtime.CompilerServices", "AsyncStateMachineAttribute");
    }
}
