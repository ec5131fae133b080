/*
 * Lays out one rewritten method body in shared output buffers. The constructor reserves twelve
 * bytes for a fat method header in the method-body buffer, and a local-variable signature skeleton
 * in the blob extension buffer. Callers then append code and locals, and completion goes back to
 * fill in both. The blob skeleton is a four-byte length slot, the 0x07 local-signature marker and
 * a four-byte count slot, followed by one type per appended variable. Per-method buffers in the
 * buffer set are cleared on construction and on Rollback.
 */
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Manipulation
{
    public struct CilMethodManipulator
    {
        /// <summary>
        /// Number of locals in the signature. Each AppendVariable returns the value before
        /// incrementing it, so the returned value is the new local's index. Any non-zero count
        /// makes the header set init-locals and emit a signature token.
        /// </summary>
        public ushort VariableCount;
        public uint CodeStartPositionInTargetBuffer;

        /// <summary>
        /// The header occupies the twelve bytes reserved just before the code, matching the header
        /// size of three four-byte units written into the flags.
        /// </summary>
        public uint HeaderStartPositionInTargetBuffer => CodeStartPositionInTargetBuffer - 12;

        private CilManipulationMethodBufferSet _bufferSet;
        private uint _startOfVariableSignatureInBlobHeap;
        private CilModule _module;

        public CilMethodManipulator(CilModule module, CilManipulationMethodBufferSet bufferSet)
        {
            _bufferSet = bufferSet;
            _module = module;
            VariableCount = 0;
            // The per-method buffers are shared across methods; a completed method leaves its
            // fix-ups, handlers and ignored offsets behind, so they are cleared for this one.
            bufferSet.LocalExceptionHandlerBuffer.Reset();
            bufferSet.LocalCopiedInstructionMap.Reset();
            bufferSet.LocalIgnoredOffsets.ResetCount();
            // Reserves the fat header, which fixUpReservedBytesInFatMethodHeader fills once the
            // code size and max stack are known.
            bufferSet.GlobalMethodBodyBuffer.Skip(12);
            CodeStartPositionInTargetBuffer = bufferSet.GlobalMethodBodyBuffer.Position;
            // Remembered so the length and count slots can be patched later, and so Rollback can
            // truncate the blob back to here.
            _startOfVariableSignatureInBlobHeap = _bufferSet.GlobalBlobExtensionBuffer.Position;
            _bufferSet.GlobalBlobExtensionBuffer.Skip(4);
            _bufferSet.GlobalBlobExtensionBuffer.WriteByte(0x7);
            _bufferSet.GlobalBlobExtensionBuffer.Skip(4);
        }

        private void fixUpVariableSignature()
        {
            if (VariableCount == 0)
                return;

            // The length excludes only its own four-byte slot. Example: two locals written as
            // single ElementType bytes end at start+11, giving 11-4=7 (marker, count slot, two
            // type bytes).
            uint variableSignatureBlobLength = _bufferSet.GlobalBlobExtensionBuffer.Position - _startOfVariableSignatureInBlobHeap - 4;
            var blob = _bufferSet.GlobalBlobExtensionBuffer.GetAddress(_startOfVariableSignatureInBlobHeap);
            blob.WriteCompressedUInt32AtMaxSize(variableSignatureBlobLength);
            // The count slot sits five bytes from the start, after the four-byte length slot and
            // the marker byte.
            blob.Advance(5);
            blob.WriteCompressedUInt32AtMaxSize(VariableCount);
        }

        public void Rollback()
        {
            // Truncates both shared buffers to where this method began, discarding its blob and
            // body bytes, including the reserved header.
            _bufferSet.GlobalBlobExtensionBuffer.Position = _startOfVariableSignatureInBlobHeap;
            _bufferSet.GlobalMethodBodyBuffer.Position = CodeStartPositionInTargetBuffer - 12;
            _bufferSet.LocalExceptionHandlerBuffer.Reset();
            _bufferSet.LocalCopiedInstructionMap.Reset();
            _bufferSet.LocalIgnoredOffsets.ResetCount();
        }

        public ushort AppendVariable(System.Action<CilTypeSignatureWriter> writer)
        {
            writer(new CilTypeSignatureWriter(_bufferSet.GlobalBlobExtensionBuffer));
            return VariableCount++;
        }

        public ushort AppendVariable(ElementType variableType)
        {
            _bufferSet.GlobalBlobExtensionBuffer.WriteByte((byte)variableType);
            return VariableCount++;
        }

        public ushort AppendVariable(CilTypeSignature typeSignature)
        {
            typeSignature.CopyComplexSignatureWithinAssembly(_bufferSet.GlobalBlobExtensionBuffer);
            return VariableCount++;
        }

        private void writeFatHeader(uint codeSize, ushort maxStackSize, bool initLocals)
        {
            // Fat format
            ushort flags = 0x03;

            // Init locals
            if (initLocals || VariableCount > 0)
                flags |= 0x10;

            // More sections
            if (_bufferSet.LocalExceptionHandlerBuffer.HasHandlers)
                flags |= 0x08;

            var buffer = _bufferSet.GlobalMethodBodyBuffer;

            // The low bits carry the flags, and 3 in the top nibble is the header size in
            // four-byte units, i.e. the twelve reserved bytes.
            buffer.WriteUInt16((ushort)(flags | (3 << 12)));
            buffer.WriteUInt16(maxStackSize);
            buffer.WriteUInt32(codeSize);

            if (VariableCount == 0)
            {
                // A zero local-signature token means the method has no locals.
                buffer.WriteUInt32(0);
                return;
            }

            // Adds a StandAloneSig row (table 17) pointing into the blob extension. The extension
            // is placed after the module's existing blob heap, so the heap offset is the existing
            // heap size plus the signature's start.
            var signatureRowIndex = _bufferSet.GlobalTableStructureAdjustments[17].GetNextRowIndex();
            var adjustment = _bufferSet.GlobalTableStructureAdjustments[17].GetNewRowData(5000);
            adjustment.WriteUInt32(_startOfVariableSignatureInBlobHeap + _module.MetadataRoot.BlobHeapSize);
            // The token is table 0x11 in the high byte plus the new row index.
            buffer.WriteUInt32(signatureRowIndex | (0x11u << 24));
        }

        public void CompleteVariableSignature()
        {
            fixUpVariableSignature();
        }

        public void CompleteMethod(ushort maxStackSize, uint codeSize, bool forceInitLocals)
        {
            // Runs after all code is appended, because the header needs the final code size; it
            // rewrites the reserved bytes without moving the end of the buffer.
            fixUpReservedBytesInFatMethodHeader(codeSize, maxStackSize, forceInitLocals);

            var buffer = _bufferSet.GlobalMethodBodyBuffer;

            if (_bufferSet.LocalExceptionHandlerBuffer.HasHandlers)
            {
                // An extra data section after the code has to start on a four-byte boundary.
                buffer.AlignToMultipleOf4();
                _bufferSet.LocalExceptionHandlerBuffer.WriteHandlers(buffer);
            }

            // Leaves the buffer aligned so the next method's fat header starts on a four-byte
            // boundary.
            buffer.AlignToMultipleOf4();
        }

        private void fixUpReservedBytesInFatMethodHeader(uint codeSize, ushort maxStackSize, bool forceInitLocals)
        {
            var buffer = _bufferSet.GlobalMethodBodyBuffer;

            uint endPosition = buffer.Position;
            // Writes into the reserved slot, then returns to the end so appending can continue.
            buffer.Seek(CodeStartPositionInTargetBuffer - 12);
            writeFatHeader(codeSize, maxStackSize, forceInitLocals);
            buffer.Seek(endPosition);
        }
    }
}
