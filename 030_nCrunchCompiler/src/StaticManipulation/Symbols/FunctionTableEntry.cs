/*
 * Reads one length-prefixed function record with a null-terminated name and keeps its fields. It
 * later rewrites the record with a recomputed length and whatever Address holds at write time.
 */
using nCrunch.Compiler.OldStaticManipulation.Symbols;

namespace nCrunch.Compiler.StaticManipulation.Symbols
{
	internal class FunctionTableEntry
	{
		private int _sucOfName;
		private ushort _recordType;
		private byte[] _name;

		public FunctionTableEntry(BinaryPdbReader reader)
		{
			// The stored length is read only to move past it; Write recomputes the length from the
			// bytes it actually emits.
			var recordLength = reader.ReadUInt16();
			_recordType = reader.ReadUInt16();
			_sucOfName = reader.ReadInt32();
			var functionOffsetInModule = reader.ReadUInt32();
			var moduleId = reader.ReadUInt16();

			Address = new FunctionAddress(moduleId, functionOffsetInModule);

			var currentStreamPosition = reader.Position;
			// Starting at -1 keeps the terminator out of the count, so the bytes 'a', 'b', 0 give
			// name_length 2. The reader is then rewound to read exactly those bytes.
			int name_length = -1;

			bool nullTermFound = false;
			while (!nullTermFound)
			{
				name_length++;
				var unicodeChar = reader.ReadByte();

				if (unicodeChar == 0)
					nullTermFound = true;
			}
			reader.Position = currentStreamPosition;

			_name = reader.ReadBytes(name_length);
			reader.ReadByte(); // Terminating '\0'
			reader.AlignPositionTo32Bits();
		}

		public FunctionAddress Address { get; set; }
		public uint Token { get; set; }

		public void Write(BinaryPdbWriter writer)
		{
			var recordLengthPosition = writer.WritePlaceholder(2);
			var recordStart = writer.Position;
			writer.Write(_recordType);
			writer.Write(_sucOfName);
			writer.Write(Address.FunctionOffsetInModule);
			writer.Write(Address.ModuleId);
			writer.Write(_name);
			writer.Write((byte)0);
			writer.AlignPositionTo32Bits();
			var recordLength = (ushort)(writer.Position - recordStart);

			writer.GotoPlaceholder(recordLengthPosition);
			writer.Write(recordLength);
			writer.RestorePosition();
		}
	}
}
