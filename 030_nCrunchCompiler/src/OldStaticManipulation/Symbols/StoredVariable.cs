using System;

namespace nCrunch.Compiler.OldStaticManipulation.Symbols
{
	/// <summary>
	/// A read-only record of one variable: its token, slot index, flags, name and sequence number,
	/// all set by the constructor.
	/// </summary>
	public class StoredVariable
	{
		private uint variableToken;
		private uint slotIndex;
		private ushort flags;
		private string name;
		private Int32 sequence;
		/// <summary>
		/// The constructor sets the fields in a different order from its parameters; since each
		/// setter only assigns its own field, the order has no effect. No value is checked.
		/// </summary>
		public StoredVariable(uint variableToken, string name, uint slotIndex, ushort flags, Int32 sequence)
		{
			setVariableToken(variableToken);
			setSlotIndex(slotIndex);
			setFlags(flags);
			setSequence(sequence);
			setName(name);
		}
		public uint VariableToken
		{
			get
			{
				return variableToken;
			}
		}
		private void setVariableToken(uint b)
		{
			variableToken = b;
		}
		public uint SlotIndex
		{
			get
			{
				return slotIndex;
			}
		}
		private void setSlotIndex(uint b)
		{
			slotIndex = b;
		}
		public ushort Flags
		{
			get
			{
				return flags;
			}
		}
		private void setFlags(ushort b)
		{
			flags = b;
		}
		public string Name
		{
			get
			{
				return name;
			}
		}
		private void setName(string b)
		{
			name = b;
		}
		public Int32 Sequence
		{
			get
			{
				return sequence;
			}
		}
		private void setSequence(Int32 b)
		{
			sequence = b;
		}
	}
}
