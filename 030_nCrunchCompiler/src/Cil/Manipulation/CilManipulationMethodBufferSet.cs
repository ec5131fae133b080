/*
 * Groups the buffers used while rewriting method bodies. The Global fields are assigned by whoever
 * owns the set, and the Local ones are created fresh with each set, the type-signature buffer with
 * a size argument of 1000.
 */
namespace nCrunch.Compiler.Cil.Manipulation
{
    public class CilManipulationMethodBufferSet
    {
        public CilManipulationBuffer GlobalMethodBodyBuffer;
        public CilManipulationBuffer GlobalBlobExtensionBuffer;
        public CilTypeSignatureCreationBuffer GlobalTypeSignatureCreationBuffer;
        public CilTableStructureAdjustment[] GlobalTableStructureAdjustments;
        /// <summary>
        /// Indexed by table row index. A null entry means no updated body offset is recorded for
        /// that row.
        /// </summary>
        public uint?[] GlobalUpdatedMethodBodyBufferOffsetsByTableRowIndex;

        public CilReusableCopiedInstructionMap LocalCopiedInstructionMap = new CilReusableCopiedInstructionMap();
        public CilReusableExceptionHandlerBuffer LocalExceptionHandlerBuffer = new CilReusableExceptionHandlerBuffer();
        public CilReusableIgnoredDebugStatementOffsets LocalIgnoredOffsets = new CilReusableIgnoredDebugStatementOffsets();
        public CilExpandableBuffer LocalTypeSignatureBuffer = new CilExpandableBuffer(1000);
    }
}
