/*
 * An ICopiedInstructionMap for code copied without layout changes: each source offset maps to
 * itself, the target code size is set equal to the source size, and the fix-up and mapping calls
 * do nothing.
 */
using nCrunch.Compiler.Cil.Methods;

namespace nCrunch.Compiler.Cil.Manipulation
{
	public class NullInstructionMap : ICopiedInstructionMap
	{
		public uint SourceMethodCodeSize { get; set; }
		public uint TargetMethodCodeSize { get; set; }

		public void FixUpInstructionReferences(CilManipulationBuffer methodBodyBuffer, uint codeStartPositionInSourceBuffer, uint codeStartPositionInTargetBuffer)
		{
		}

		/// <summary>
		/// No instruction is moved under this map, so source and target offsets coincide.
		/// </summary>
		public uint GetTargetInstructionOffsetFromSourceInstructionOffset(uint sourceInstructionOffset)
		{
			return sourceInstructionOffset;
		}

		public uint GetTargetDebugInstructionOffsetFromSourceInstructionOffset(uint sourceInstructionOffset)
		{
			return sourceInstructionOffset;
		}

		public void MapSourceInstructionToTargetOffset(uint oldOffset, uint newOffset, uint newDebugOffset)
		{
		}

		public void Reset()
		{
		}

		public void SetSourceMethodCodeSize(uint size)
		{
			// Keeps both sizes equal, which the identity offset mapping relies on.
			TargetMethodCodeSize = SourceMethodCodeSize = size;
		}

		public void StoreFixUp(CilInstruction sourceInstruction, uint targetInstructionBufferOffset)
		{
		}
	}
}
