/*
 * Maps byte offsets in a method's original code to offsets in its rewritten code, and keeps the
 * instructions whose operands must be rewritten once that mapping is complete. The arrays are kept
 * between methods. SetSourceMethodCodeSize and Reset prepare them for the next method,
 * MapSourceInstructionToTargetOffset fills them, and FixUpInstructionReferences hands the map to
 * each stored fix-up.
 */
using System;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Manipulation
{
    public class CilReusableCopiedInstructionMap : ICopiedInstructionMap
    {
        /// <summary>
        /// Indexed by method-relative source offset; after a reset, unmapped offsets read as 0.
        /// </summary>
        private uint[] _targetInstructionOffsetBySourceInstructionOffset;
        private uint[] _targetDebugInstructionOffsetBySourceInstructionOffset;
        private CilFixableReferencingInstruction[] _fixUps;
        private uint _fixUpCount;

        public uint SourceMethodCodeSize { get; private set; }
        public uint TargetMethodCodeSize { get; set; }

        public CilReusableCopiedInstructionMap()
        {
            _targetInstructionOffsetBySourceInstructionOffset = new uint[100];
            _targetDebugInstructionOffsetBySourceInstructionOffset = new uint[100];
            _fixUps = new CilFixableReferencingInstruction[20];
        }

        public void MapSourceInstructionToTargetOffset(uint oldOffset, uint newOffset, uint newDebugOffset)
        {
            _targetInstructionOffsetBySourceInstructionOffset[oldOffset] = newOffset;
            _targetDebugInstructionOffsetBySourceInstructionOffset[oldOffset] = newDebugOffset;
        }

        public uint GetTargetInstructionOffsetFromSourceInstructionOffset(uint sourceInstructionOffset)
        {
            // The offset just past the last source instruction, such as a handler end, maps to the
            // end of the new code.
            if (sourceInstructionOffset == SourceMethodCodeSize)
                return TargetMethodCodeSize;

            return _targetInstructionOffsetBySourceInstructionOffset[sourceInstructionOffset];
        }

        public uint GetTargetDebugInstructionOffsetFromSourceInstructionOffset(uint sourceInstructionOffset)
        {
            if (sourceInstructionOffset == SourceMethodCodeSize)
                return TargetMethodCodeSize;

            return _targetDebugInstructionOffsetBySourceInstructionOffset[sourceInstructionOffset];
        }
        public void StoreFixUp(CilInstruction sourceInstruction, uint targetInstructionBufferOffset)
        {
            // Grows when one slot is left: from 20 slots, reaching 19 fix-ups grows the array to
            // 28.
            if (_fixUpCount == _fixUps.Length - 1)
                Array.Resize(ref _fixUps, (int) (_fixUpCount * 1.5));

            _fixUps[_fixUpCount].SourceInstruction = sourceInstruction;
            _fixUps[_fixUpCount].TargetInstructionBufferOffset = targetInstructionBufferOffset;
            _fixUpCount++;
        }

        public void Reset()
        {
            // Clears only the fix-ups; the offset arrays are prepared by SetSourceMethodCodeSize.
            _fixUpCount = 0;
        }

        public void SetSourceMethodCodeSize(uint size)
        {
            // The arrays must be longer than the code size. When they are too small, new ones 1.5
            // times the size are allocated, already zeroed.
            if (_targetInstructionOffsetBySourceInstructionOffset.Length <= size)
            {
                int newSize = (int)(size * 1.5);
                _targetInstructionOffsetBySourceInstructionOffset = new uint[newSize];
                _targetDebugInstructionOffsetBySourceInstructionOffset = new uint[newSize];
            }
            else
            {
                // For a reused array, only the first size entries of the target offset array are
                // zeroed.
                for (uint i = 0; i < size; i++)
                    _targetInstructionOffsetBySourceInstructionOffset[i] = 0;
            }

            SourceMethodCodeSize = size;
        }

        public void FixUpInstructionReferences(CilManipulationBuffer methodBodyBuffer, uint codeStartPositionInSourceBuffer, uint codeStartPositionInTargetBuffer)
        {
            for (int i = 0; i < _fixUpCount; i++)
                _fixUps[i].FixUpReference(this, methodBodyBuffer, codeStartPositionInSourceBuffer, codeStartPositionInTargetBuffer);
        }
    }
}
