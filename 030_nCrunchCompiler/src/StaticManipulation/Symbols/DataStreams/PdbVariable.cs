/*
 * Pairs a local variable's stored symbol data with its Cecil definition and writes it out as a
 * length-prefixed local-symbol record.
 */
using Mono.Cecil.Cil;
using nCrunch.Compiler.OldStaticManipulation.Symbols;

namespace nCrunch.Compiler.StaticManipulation.Symbols.DataStreams
{
	internal class PdbVariable
	{
		public PdbVariable(StoredVariable storedVariable, VariableDefinition definition)
		{
			StoredVariable = storedVariable;
			Definition = definition;
		}

		public StoredVariable StoredVariable { get; private set; }
		public VariableDefinition Definition { get; private set; }

		public void Write(int symbolToken, BinaryPdbWriter writer, int index)
		{
			// The 2-byte length is back-patched after the body is written and padded to 4 bytes.
			// It counts only the bytes after the length field, so it leaves out its own 2 bytes,
			// and it is truncated to 16 bits.
			var recordLengthPosition = writer.WritePlaceholder(2);
			var recordStart = writer.Position;
			writer.Write((ushort) 0x1120); // S_LOCAL
			writer.Write(index);
			writer.Write(symbolToken);
			writer.Write(0); // First code offset causing variable to be written to/mutated from
			writer.Write((ushort) 0x0000); // Second code offset, unused on managed
			writer.Write(this.StoredVariable.Flags);
			writer.WriteUTF8String(this.StoredVariable.Name);
			writer.AlignPositionTo32Bits();
			var recordLength = (ushort) (writer.Position - recordStart);

			writer.GotoPlaceholder(recordLengthPosition);
			writer.Write(recordLength);
			writer.RestorePosition();
		}
	}
}
