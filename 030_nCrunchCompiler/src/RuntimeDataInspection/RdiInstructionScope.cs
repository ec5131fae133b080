namespace nCrunch.Compiler.RuntimeDataInspection
{
	/// <summary>
	/// A scope found while instrumenting one method, with the IL offsets that start, enter and end
	/// it and the locals that hold its frame while it runs. Transient ids start at 1, so a default
	/// value stands for none.
	/// </summary>
	public struct RdiInstructionScope
	{
		public uint TransientId;
		public ushort InternalId;
		public uint StartingInstructionOffset;
		public uint EndingInstructionOffset;
		public uint EntryInstructionOffset;
		public ushort FrameStartInLogVariable;
		public ushort ScopeFrameIndexVariable;
		public bool IsMarkedScope;
		public RdiScope Scope;
	}
}
