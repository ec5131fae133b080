using System;
using System.Linq;

namespace nCrunch.Compiler.StaticManipulation.Symbols.DataStreams
{
	internal class NameIndexDataStream : IPdbDataStream
	{
		private PdbDataStore _dataStore;

		public NameIndexDataStream(PdbDataStore dataStore)
		{
			_dataStore = dataStore;
		}

		/// <summary>
		/// Writes the named-stream table. Only the order of strings matters to the name table, so
		/// this ordering fixes each string's index.
		/// </summary>
		public void WriteData(BinaryPdbWriter writer)
		{
			writer.Write(20000404u); // Version
			writer.BeginUncomparableSection();
			// This four-byte field is always written as zero and excluded when outputs are
			// compared.
			writer.Write(0u);
			writer.EndUncomparableSection();
			var age = _dataStore.GetAge();
			writer.Write(age);
			var guid = new byte[16];
			// The guid is taken from the debug header data, starting 4 bytes in, past a leading
			// int.
			Buffer.BlockCopy(_dataStore.DebugHeaderData, sizeof(int), guid, 0, guid.Length);
			writer.Write(guid);
			var numberOfBytesPlaceholder = writer.WritePlaceholder(4);
			NameTable nameTable= new NameTable();
			writer.WriteUTF8String("/LinkInfo");
			nameTable.AddToTable("/LinkInfo");
			writer.WriteUTF8String("/names");
			nameTable.AddToTable("/names");
			writer.WriteUTF8String("/src/headerblock");
			nameTable.AddToTable("/src/headerblock");
			// Starts at 3 to count the three fixed names written above.
			var number = 3;

			// Files are written in name-index order, so their positions in the table follow the
			// indexes read from the original.
			foreach (var file in _dataStore.SourceFiles.OrderBy(f => f.Value.NameIndex))
			{
				// /LinkInfo and /names must be specified in positions 1 and 2 because the PDB uses location the string is referenced from to find other data streams
				// If names are referenced from other locations, they must appear in the table after these 2
                // /src/headerblock is saved as it is embedded into our PDB file to allow file paths to be mapped between the PDB and the source code server
                // Avoid adding duplicates to the name table
				if (file.Value.NameIndexKey != "/LinkInfo" && file.Value.NameIndexKey != "/names" && file.Value.NameIndexKey != "/src/headerblock")
				{
					writer.WriteUTF8String(file.Value.NameIndexKey);
					nameTable.AddToTable(file.Value.NameIndexKey);
					number++;
				}
			}
			
			var numberOfStrings = number;
			writer.Write(numberOfStrings);
			writer.BeginUncomparableSection();
			// Every slot up to the string count is marked present, one bit per string.
			var maxValidNameIndex = numberOfStrings;
			writer.Write(maxValidNameIndex);
			var bitset = new PdbBitSet();
			for (int i = 0; i < maxValidNameIndex; i++)
				bitset.AddBit(true);
			bitset.Write(writer);
			writer.Write(0); // No deleted names
			
			// Name table entries
			for (int i = 0; i < numberOfStrings; i++)
			{
				writer.Write(nameTable.GetNameStartByIndex(i));
				// Each name offset is paired with i + 4 as the stream number, so string i is taken
				// to name stream i + 4.
				writer.Write(i + 4);
			}
			
			writer.GotoPlaceholder(numberOfBytesPlaceholder);
			writer.Write(nameTable.TableLength);
			writer.RestorePosition();
			writer.EndUncomparableSection();
			writer.Write(0); // 32 bits padding? (or is it just flushing out the buffer in MSPDB)
		}
	}
}
