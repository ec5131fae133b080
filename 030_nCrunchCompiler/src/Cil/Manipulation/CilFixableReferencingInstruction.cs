/*
 * Records a branching instruction from the source code and the place its copy sits in the target
 * buffer, so its operands can be recomputed after code has moved. FixUpReference reads the copy
 * back from the target. For short branches, long branches and switches it turns each
 * source-relative delta into a code offset, maps that offset through the instruction map and
 * writes a new delta relative to the copy. Other operand types are left untouched.
 */
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Manipulation
{
	public struct CilFixableReferencingInstruction
	{
		public CilInstruction SourceInstruction;
		/// <summary>
		/// Absolute position of the copy in the target buffer; the delta math subtracts
		/// codeStartPositionInTargetBuffer to make it code-relative.
		/// </summary>
		public uint TargetInstructionBufferOffset;

		public void FixUpReference(CilReusableCopiedInstructionMap instructionMap, CilManipulationBuffer targetBuffer, uint codeStartPositionInSourceBuffer, uint codeStartPositionInTargetBuffer)
		{
			var targetInstruction = new CilInstruction(targetBuffer.GetAddress(TargetInstructionBufferOffset));
			var opCode = targetInstruction.OpCode;

			// The operand starts right after the one-byte opcode, and it is read here as the delta
			// as it stood in the source.
			var operandStartAddress = targetInstruction.Address + 1;
			if (opCode.OperandType == OperandType.ShortInlineBrTarget)
				fixUpInstructionReference(instructionMap, targetBuffer, targetInstruction, (sbyte) operandStartAddress.ReadByte(), codeStartPositionInSourceBuffer, codeStartPositionInTargetBuffer);
			else if (opCode.OperandType == OperandType.InlineBrTarget)
				fixUpInstructionReference(instructionMap, targetBuffer, targetInstruction, operandStartAddress.ReadInt32(), codeStartPositionInSourceBuffer, codeStartPositionInTargetBuffer);
			else if (opCode.OperandType == OperandType.InlineSwitch)
				fixUpSwitchStatementReferences(instructionMap, targetBuffer, targetInstruction, operandStartAddress, codeStartPositionInSourceBuffer, codeStartPositionInTargetBuffer);
		}

		private void fixUpSwitchStatementReferences(CilReusableCopiedInstructionMap instructionMap, CilManipulationBuffer methodBodyBuffer, CilInstruction targetInstruction, CilAddress referenceAddress, uint codeStartPositionInSourceBuffer, uint codeStartPositionInTargetBuffer)
		{
			// A switch operand is a 4-byte count followed by that many 4-byte deltas, each
			// relative to the end of the whole switch instruction.
			var branchTargetCount = referenceAddress.ReadUInt32();
			var branchTargetHeaderAddress = referenceAddress + 4;

			// Opcode byte plus count gives 5, the same spot where branchTargetHeaderAddress
			// starts, so each entry is read and then overwritten in place.
			var branchRelocationAddress = targetInstruction.Address + 5;

			while (branchTargetCount-- > 0)
			{
				var sourceBranchDelta = branchTargetHeaderAddress.ReadInt32();

				// Deltas count from the end of the instruction, which is why SizeInBytes is added.
				var sourceInstructionOffset = (SourceInstruction.Address.Offset - codeStartPositionInSourceBuffer) + (uint) sourceBranchDelta + SourceInstruction.SizeInBytes;
				var targetInstructionOffset = instructionMap.GetTargetInstructionOffsetFromSourceInstructionOffset(sourceInstructionOffset);
				var newBranchDelta = (int) (targetInstructionOffset - (targetInstruction.Address.Offset - codeStartPositionInTargetBuffer) - targetInstruction.SizeInBytes);

				branchRelocationAddress.WriteInt32(newBranchDelta);

				branchRelocationAddress.Advance(4);
				branchTargetHeaderAddress.Advance(4);
			}
		}

		private void fixUpInstructionReference(CilReusableCopiedInstructionMap instructionMap, CilManipulationBuffer methodBodyBuffer, CilInstruction targetInstruction, int sourceBranchDelta, uint codeStartPositionInSourceBuffer, uint codeStartPositionInTargetBuffer)
		{
			// Example: a 2-byte short branch at code offset 10 with delta 5 targets 17. If the map
			// puts 17 at 25 and the copy sits at 12, the new delta is 25 - 12 - 2 = 11.
			var sourceInstructionOffset = (SourceInstruction.Address.Offset - codeStartPositionInSourceBuffer) + (uint) sourceBranchDelta + SourceInstruction.SizeInBytes;
			var targetInstructionOffset = instructionMap.GetTargetInstructionOffsetFromSourceInstructionOffset(sourceInstructionOffset);
			var newBranchDelta = (int) (targetInstructionOffset - (targetInstruction.Address.Offset - codeStartPositionInTargetBuffer) - targetInstruction.SizeInBytes); 

			// The opcode sets the operand width, and the long form takes a full Int32.
			if (targetInstruction.OpCode.OperandType == OperandType.ShortInlineBrTarget)
			{
				// A short branch holds only -128 to 127; both limits are checked here.
				if (newBranchDelta > sbyte.MaxValue || newBranchDelta < sbyte.MinValue)
					throw new CilManipulationException("Instruction branch target has moved out of range (" + newBranchDelta + ")");

				(targetInstruction.Address + 1).WriteByte((byte) newBranchDelta);
			}
			else
			{
				(targetInstruction.Address + 1).WriteInt32(newBranchDelta);
			}
		}
	}
}
