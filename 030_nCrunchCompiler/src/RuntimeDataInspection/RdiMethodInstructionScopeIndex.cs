using System;
using nCrunch.Common.Containers;

namespace nCrunch.Compiler.RuntimeDataInspection
{
	/// <summary>
	/// The scopes of the method being instrumented, by the IL offsets where they start, are entered
	/// and end, and by internal id. One instance is reused for every method; PrepareIndexForMethod
	/// clears it.
	/// </summary>
	public class RdiMethodInstructionScopeIndex
	{
		public LightweightJaggedArray<RdiInstructionScope> ScopesByStartingInstructionOffset;
		public LightweightJaggedArray<RdiInstructionScope> ScopesByEntryInstructionOffset;
		public RdiInstructionScope[] ScopesByEndingInstructionOffset;
		public RdiInstructionScope[] ScopesByInternalId = new RdiInstructionScope[16];
		public int ScopeCount;

		/// <summary>
		/// The offset tables get one slot per IL offset of the method plus one for its end.
		/// </summary>
		public void PrepareIndexForMethod(uint instructionOffsetCount)
		{
			if (ScopesByEndingInstructionOffset == null || ScopesByEndingInstructionOffset.Length < instructionOffsetCount)
			{
				ScopesByStartingInstructionOffset = new LightweightJaggedArray<RdiInstructionScope>((int) instructionOffsetCount, 16);
				ScopesByEntryInstructionOffset = new LightweightJaggedArray<RdiInstructionScope>((int) instructionOffsetCount, 16);
				ScopesByEndingInstructionOffset = new RdiInstructionScope[instructionOffsetCount];
			}
			else
			{
				ScopesByStartingInstructionOffset.Clear();
				ScopesByEntryInstructionOffset.Clear();
				Array.Clear(ScopesByEndingInstructionOffset, 0, ScopesByEndingInstructionOffset.Length);
			}

			Array.Clear(ScopesByInternalId, 0, ScopesByInternalId.Length);
			ScopeCount = 0;
		}

		public void CreateIndexedScope(uint transientId, ushort internalId, uint startingInstructionOffset, uint endingInstructionOffset, uint entryInstructionOffset, ushort frameStartInLogVariable, ushort scopeFrameIndexVariable)
		{
			var scope = new RdiInstructionScope
			{
				TransientId = transientId,
				InternalId = internalId,
				StartingInstructionOffset = startingInstructionOffset,
				EndingInstructionOffset = endingInstructionOffset,
				EntryInstructionOffset = entryInstructionOffset,
				FrameStartInLogVariable = frameStartInLogVariable,
				ScopeFrameIndexVariable = scopeFrameIndexVariable
			};

			ScopesByStartingInstructionOffset.AddItem((int) startingInstructionOffset, scope);
			ScopesByEntryInstructionOffset.AddItem((int) entryInstructionOffset, scope);
			ScopesByEndingInstructionOffset[endingInstructionOffset] = scope;

			if (internalId >= ScopesByInternalId.Length)
				Array.Resize(ref ScopesByInternalId, Math.Max(ScopesByInternalId.Length * 2, internalId + 1));
			ScopesByInternalId[internalId] = scope;

			ScopeCount++;
		}
	}
}
