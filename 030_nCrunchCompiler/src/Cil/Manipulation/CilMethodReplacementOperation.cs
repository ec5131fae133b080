/*
 * Rebuilds one existing method body into the shared output buffers, mixing copied and newly
 * emitted instructions with the original locals and exception handlers. The constructor starts a
 * CilMethodManipulator, sizes the copied-instruction map for the source code, and copies the
 * original local signature so that appended locals follow it. Callers then append instructions,
 * record source-to-target offset mappings and handlers, and call SetTargetMethodSize. Complete
 * then patches recorded operand references, writes the header and handlers, redirects symbols and
 * records where the new body starts. Rollback discards everything written since construction.
 */
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Symbols;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Manipulation
{
    public struct CilMethodReplacementOperation
    {
        /// <summary>
        /// Shared by all operations; CopyMethodSymbols sets its source code size before each use.
        /// </summary>
        private static readonly ICopiedInstructionMap _nullInstructionMap = new NullInstructionMap();

        private CilManipulationMethodBufferSet _bufferSet;
        private CilManipulationBuffer _methodBodyBuffer;
        private ICilSymbolsManipulator _symbolsManipulator;
        /// <summary>
        /// Absolute position of the original first instruction in its source buffer, used to turn
        /// buffer offsets into method-relative ones.
        /// </summary>
        private uint _codeStartPositionInSourceBuffer;
        /// <summary>
        /// Row in the method table; it keys both the symbol redirection and the recorded new body
        /// position.
        /// </summary>
        private uint _methodTableRowIndex;
        private CilMethodBody _methodBodyToReplace;

        private CilMethodManipulator _manipulator;

        public CilMethodReplacementOperation(CilManipulationMethodBufferSet bufferSet, CilMethodBody methodBodyToReplace, ICilSymbolsManipulator symbolsManipulator, uint methodTableRowIndex)
        {
            // Constructed first so that its blob reservation comes before the copied local
            // signature data.
            _manipulator = new CilMethodManipulator(methodBodyToReplace.Module, bufferSet);
            _methodTableRowIndex = methodTableRowIndex;

            _bufferSet = bufferSet;
            _symbolsManipulator = symbolsManipulator;
            _methodBodyToReplace = methodBodyToReplace;
            _methodBodyBuffer = bufferSet.GlobalMethodBodyBuffer;
            _codeStartPositionInSourceBuffer = methodBodyToReplace.FirstInstructionAddress.Offset;

            // Sizes and clears the offset map for this method before any mapping is recorded.
            bufferSet.LocalCopiedInstructionMap.SetSourceMethodCodeSize(_methodBodyToReplace.CodeSizeInBytes);

            var variables = methodBodyToReplace.Variables;

            if (variables != null)
            {
                // Starting from the original count means the first appended local gets the next
                // index: with three existing locals, AppendVariable returns 3 and the count
                // becomes 4.
                _manipulator.VariableCount = (ushort)variables.Value.Count;
                var sourceAddress = variables.Value.BlobAddress;
                // Copies the original signature bytes right after the reserved length, marker and
                // count slots; those slots are rewritten on completion with the combined count.
                bufferSet.GlobalBlobExtensionBuffer.Copy(sourceAddress.RawData, variables.Value.SignatureDataStartAddress.Offset, methodBodyToReplace.Variables.Value.SignatureDataSize);
            }
            else
            {
                _manipulator.VariableCount = 0;
            }
        }

        public CilManipulationMethodBufferSet BufferSet => _bufferSet;

        public uint AddTypeSignature(CilTypeSignature typeSignature)
        {
            return _bufferSet.GlobalTypeSignatureCreationBuffer.AddTypeSignature(typeSignature);
        }

        public void CopyMethodSymbols()
        {
            // No ignored offsets are applied when the symbols are copied as they are.
            _bufferSet.LocalIgnoredOffsets.ResetCount();
            _nullInstructionMap.SetSourceMethodCodeSize(_bufferSet.LocalCopiedInstructionMap.SourceMethodCodeSize);
            _symbolsManipulator?.RedirectInstructionOffsetReferences(_nullInstructionMap, _methodTableRowIndex, _methodBodyToReplace.LocalVariableToken, _bufferSet.LocalIgnoredOffsets);
        }

        public void Rollback()
        {
            _manipulator.Rollback();
        }

        public void AppendCopiedInstruction(CilInstruction sourceInstruction)
        {
            // Offset relative to the new code start, taken before the copy so that it marks the
            // instruction's first byte.
            uint startOfSkippableInstruction = _methodBodyBuffer.Position - _manipulator.CodeStartPositionInTargetBuffer;
            _methodBodyBuffer.Copy(sourceInstruction.Address.RawData, sourceInstruction.Address.Offset, sourceInstruction.SizeInBytes);

            // Instructions whose opcode needs a fix-up are copied with their original operand and
            // recorded by absolute buffer position. Complete rewrites that operand once all target
            // offsets are mapped.
            if (sourceInstruction.OpCode.NeedsFixUp)
                _bufferSet.LocalCopiedInstructionMap.StoreFixUp(sourceInstruction, _manipulator.CodeStartPositionInTargetBuffer + startOfSkippableInstruction);
        }

        public void RewriteReplacementDataAtPosition(uint position, uint newValue)
        {
            // position is relative to the new code start; four bytes are overwritten in place
            // without moving the append position.
            _methodBodyBuffer.GetAddress(_manipulator.CodeStartPositionInTargetBuffer + position).WriteUInt32(newValue);
        }

        public void AppendLongFormConvertedInstruction(CilInstruction sourceInstruction)
        {
            var convertedOpCode = sourceInstruction.OpCode.LongFormEquivalent;

            // Recorded before writing, so the fix-up points at the converted instruction's first
            // byte.
            _bufferSet.LocalCopiedInstructionMap.StoreFixUp(sourceInstruction, _methodBodyBuffer.Position);

            // Two-byte opcodes emit both bytes, while single-byte opcodes keep their byte in Op2.
            if (convertedOpCode.SizeInBytes == 2)
            {
                _methodBodyBuffer.WriteByte(convertedOpCode.Op1);
                _methodBodyBuffer.WriteByte(convertedOpCode.Op2);
            }
            else
                _methodBodyBuffer.WriteByte(convertedOpCode.Op2);

            // Short variable indices are zero-extended to 16 bits. Other short operands, such as
            // branch displacements, are sign-extended to 32 bits, so a byte of 0xFE becomes
            // 0xFFFFFFFE (-2).
            if (convertedOpCode.OperandType == OperandType.InlineVar)
                AppendInstructionOperand((ushort) sourceInstruction.GetOperandAsByte());
            else
                AppendInstructionOperand((uint) (sbyte) sourceInstruction.GetOperandAsByte());
        }

        public void AddCopiedExceptionHandler(CilExceptionHandler handler, uint? newMethodEndOffset = null)
        {
            // handlerStart holds the try offset and handlerEnd holds the handler offset.
            uint handlerStart = handler.TryOffset;
            uint handlerEnd = handler.HandlerOffset;

            uint sourceLastTryInstruction = handlerStart + handler.TryLength;
            uint sourceLastCatchInstruction = handlerEnd + handler.HandlerLength;

            uint newHandlerStart = _bufferSet.LocalCopiedInstructionMap.GetTargetInstructionOffsetFromSourceInstructionOffset(handlerStart);
            uint newHandlerEnd = _bufferSet.LocalCopiedInstructionMap.GetTargetInstructionOffsetFromSourceInstructionOffset(handlerEnd);
            uint newLastCatchInstructionOffset;

            // A handler that reaches the end of the source method can be pinned to a
            // caller-supplied end. Otherwise the map's lookup at the source code size returns
            // TargetMethodCodeSize, so SetTargetMethodSize must already have run. Example: a
            // handler at source 10 of length 10 in a 20-byte method, mapped to 18, with
            // newMethodEndOffset 40 gets a length of 22.
            if (sourceLastCatchInstruction == _methodBodyToReplace.CodeSizeInBytes && newMethodEndOffset.HasValue)
                newLastCatchInstructionOffset = newMethodEndOffset.Value;
            else
                newLastCatchInstructionOffset = _bufferSet.LocalCopiedInstructionMap.GetTargetInstructionOffsetFromSourceInstructionOffset(sourceLastCatchInstruction);

            // Try and handler lengths are recomputed from mapped end offsets. The filter offset is
            // mapped only for filter clauses and is passed through unchanged otherwise.
            AddExceptionHandler(new CilAdjustedExceptionHandler(handler.Flags, newHandlerStart, _bufferSet.LocalCopiedInstructionMap.GetTargetInstructionOffsetFromSourceInstructionOffset(sourceLastTryInstruction) - newHandlerStart, newHandlerEnd, newLastCatchInstructionOffset - newHandlerEnd, handler.Flags == CilExceptionHandlerType.FilterClause ? _bufferSet.LocalCopiedInstructionMap.GetTargetInstructionOffsetFromSourceInstructionOffset(handler.FilterOffset) : handler.FilterOffset));
        }

        public void AddExceptionHandler(CilAdjustedExceptionHandler handler)
        {
            _bufferSet.LocalExceptionHandlerBuffer.AddHandler(handler);
        }

        public uint GetTargetInstructionOffsetFromSourceInstructionOffset(uint sourceInstructionOffset)
        {
            return _bufferSet.LocalCopiedInstructionMap.GetTargetInstructionOffsetFromSourceInstructionOffset(sourceInstructionOffset);
        }

        public void MapInstructionFromSourceBufferToTargetOffset(uint sourceInstructionBufferOffset, uint targetInstructionOffset, uint targetDebugInstructionOffset)
        {
            // Source offsets arrive as absolute buffer positions and are stored relative to the
            // original code start.
            _bufferSet.LocalCopiedInstructionMap.MapSourceInstructionToTargetOffset(sourceInstructionBufferOffset - _codeStartPositionInSourceBuffer, targetInstructionOffset, targetDebugInstructionOffset);
        }

        /// <summary>
        /// Offset of the next appended byte relative to the new code start, the form used by the
        /// offset map and the ignored debug offsets.
        /// </summary>
        public uint CurrentTargetOffset => _methodBodyBuffer.Position - _manipulator.CodeStartPositionInTargetBuffer;

        public void MarkCurrentOffsetAsDebugIgnored()
        {
            // Records the offset where the next instruction will start, so that symbol redirection
            // treats the statement there as ignored.
            _bufferSet.LocalIgnoredOffsets.MarkOffsetWithIgnoredDebugStatement(_methodBodyBuffer.Position - _manipulator.CodeStartPositionInTargetBuffer);
        }

        public void AppendInstruction(OpCode opCode)
        {
            if (opCode.SizeInBytes == 2)
            {
                _methodBodyBuffer.WriteByte(opCode.Op1);
                _methodBodyBuffer.WriteByte(opCode.Op2);
            }
            else
                _methodBodyBuffer.WriteByte(opCode.Op2);
        }

        /// <summary>
        /// The operand overloads pick the written width from the argument type, so callers must
        /// cast to the size the opcode expects.
        /// </summary>
        public void AppendInstructionOperand(ulong operand)
        {
            _methodBodyBuffer.WriteUInt64(operand);
        }

        public void AppendInstructionOperand(ushort operand)
        {
            _methodBodyBuffer.WriteUInt16(operand);
        }

        public void AppendInstructionOperand(uint operand)
        {
            _methodBodyBuffer.WriteUInt32(operand);
        }

        public void AppendInstructionOperand(byte operand)
        {
            _methodBodyBuffer.WriteByte(operand);
        }

        public ushort AppendVariable(System.Action<CilTypeSignatureWriter> writer)
        {
            return _manipulator.AppendVariable(writer);
        }

        public ushort AppendVariable(ElementType variableType)
        {
            return _manipulator.AppendVariable(variableType);
        }

        public ushort AppendVariable(CilTypeSignature typeSignature)
        {
            return _manipulator.AppendVariable(typeSignature);
        }

        public void SetTargetMethodSize()
        {
            // Must run after the last instruction is appended and before Complete, which uses this
            // size for the header and for lookups at the source end offset.
            _bufferSet.LocalCopiedInstructionMap.TargetMethodCodeSize = _methodBodyBuffer.Position - _manipulator.CodeStartPositionInTargetBuffer;
        }

        public void Complete(ushort maxStackSizeAdjustment = 0)
        {
            // Runs first, once every source-to-target offset is mapped, to rewrite the operands of
            // the recorded fix-ups.
            _bufferSet.LocalCopiedInstructionMap.FixUpInstructionReferences(_methodBodyBuffer, _codeStartPositionInSourceBuffer, _manipulator.CodeStartPositionInTargetBuffer);
            // The adjustment covers stack slots needed by inserted instructions; the sum is
            // truncated to 16 bits.
            ushort maxStackSize = (ushort)(_methodBodyToReplace.MaxStack + maxStackSizeAdjustment);
            // Patches the local signature's length and its combined count of original and appended
            // locals.
            _manipulator.CompleteVariableSignature();
            _manipulator.CompleteMethod(maxStackSize, _bufferSet.LocalCopiedInstructionMap.TargetMethodCodeSize, _methodBodyToReplace.InitLocals);
            // Redirection runs after the body is written, using the real offset map and the
            // ignored offsets collected while rewriting.
            _symbolsManipulator?.RedirectInstructionOffsetReferences(_bufferSet.LocalCopiedInstructionMap, _methodTableRowIndex, _methodBodyToReplace.LocalVariableToken, _bufferSet.LocalIgnoredOffsets);

            // Records the new body's header position, twelve bytes before its code, under the
            // method's row index.
            _bufferSet.GlobalUpdatedMethodBodyBufferOffsetsByTableRowIndex[(int)_methodTableRowIndex] = _manipulator.HeaderStartPositionInTargetBuffer;
        }

    }
}
