using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Compiler.StaticManipulation.Symbols.DataStreams
{
	/// <summary>
	/// Writes the DBI stream. Substream sizes come before their data, so each one is reserved as a
	/// placeholder and filled in after its data is written.
	/// </summary>
	internal class DbiDataStream : IPdbDataStream
	{
		private PdbDataStore _dataStore;
		private IList<PdbModuleInfo> _modules;
		private IList<ModuleFunction> _allModuleFunctions;

		public DbiDataStream(PdbDataStore dataStore, IList<PdbModuleInfo> modules, IList<ModuleFunction> allModuleFunctions)
		{
			_allModuleFunctions = allModuleFunctions;
			_modules = modules;
			_dataStore = dataStore;
		}

		public void WriteData(BinaryPdbWriter writer)
		{
			// Version header fields are written in fixed order; the stream indexes and versions
			// come from the store that was read in.
			writer.Write(-1); // Version Signature
			writer.Write(19990903); // Version Header
			var age = _dataStore.GetAge();
			writer.Write(age);
			var symbolRecordStreamAndPublicSymbolsHashStreamIndex = _dataStore.GsSymStreamIndex;
			writer.Write(symbolRecordStreamAndPublicSymbolsHashStreamIndex);
			writer.Write(_dataStore.PdbFileVersion);
			var publicSymbolRecordStreamIndex = _dataStore.PsSymStreamIndex;
			writer.Write(publicSymbolRecordStreamIndex);
			writer.Write(_dataStore.PdbFileVersion1);
			var symbolRecordStreamIndex = _dataStore.SymRecStreamIndex;
			writer.Write(symbolRecordStreamIndex);
			writer.Write(_dataStore.PdbFileVersion2);

			// Create placeholders for substream sizes
			var placeholder_ModInfo = writer.WritePlaceholder(4);
			var placeholder_SC = writer.WritePlaceholder(4);
			var placeholder_sourceInfo = writer.WritePlaceholder(4);
			var placeholder_fileIdInfo = writer.WritePlaceholder(4);
			var placeholder_typeServerIndexes = writer.WritePlaceholder(4);
			writer.Write(0); // Unused
			var placeholder_debugHeaderSize = writer.WritePlaceholder(4);
			var placeholder_ECSize = writer.WritePlaceholder(4);
			writer.Write((ushort)0x0000); // Flags - Just leave as defaults
			writer.Write((ushort)0xC0EE); // Image Machine Type - valid machine values listed in http://msdn.microsoft.com/en-us/library/ms680313%28VS.85%29.aspx
			writer.Write(0); // Unused
			
			// Module Info substream
			var startModInfoPosition = writer.Position;
			// The module info size is patched the same way writeSubstream does it, but inline.
			writeModules(writer);
			var endModInfoPosition = writer.Position;
			writer.GotoPlaceholder(placeholder_ModInfo);
			writer.Write(endModInfoPosition - startModInfoPosition);
			writer.RestorePosition();

			// Section Contribution substream
			writeSubstream(writer, w => writeSectionContributionSubstream(w), placeholder_SC);

			// Section Map substream
			writeSubstream(writer, w => writeSectionMapSubstream(w), placeholder_sourceInfo);
			
			// Source Info substream
			writeSubstream(writer, w => w.Write(_dataStore.FileInfoSubstream), placeholder_fileIdInfo);

			// Type Server Map substream
			writeSubstream(writer, w => w.Write(_dataStore.TSMSubstream), placeholder_typeServerIndexes);

			// EC substream - Just writing out for completeness sake, there is no need to pad out this structure (pad with \0\0\0\0)
			writeSubstream(writer, w => w.Write(_dataStore.ECSubstream), placeholder_ECSize);

			// Debug Header substream
			writeSubstream(writer, w => writeDbiDebugHeader(w), placeholder_debugHeaderSize);
		}

		private void writeSubstream(BinaryPdbWriter writer, System.Action<BinaryPdbWriter> writeAction, int sizePlaceholder)
		{
			var startPosition = writer.Position;
			writeAction.Invoke(writer);
			var endPosition = writer.Position;

			writer.GotoPlaceholder(sizePlaceholder);
			writer.Write(endPosition - startPosition);
			writer.RestorePosition();
		}

		/// <summary>
		/// Each function gets one contribution, ordered by token. Offsets accumulate from code
		/// sizes, so a body of 10 bytes followed by one of 6 gives offsets 0 and 10.
		/// </summary>
		private void writeSectionContributionSubstream(BinaryPdbWriter writer)
		{
			// Section contributions substream
			writer.Write(0xF12EBA2D);
			// Write out the single section contribution (IMAGE_SECTION_HEADER)
			int sectionRelativeOffset = 0;
			var sortedModuleFunctions = _allModuleFunctions.OrderBy(f => f.StoredFunction.FunctionToken);

			int recordNumber = 0;
			foreach (var function in sortedModuleFunctions)
			{
				writer.Write((ushort)0x0001); // MSPDB7.10 extra byte written here
				writer.BeginUncomparableSection();
				writer.Write((ushort)0x0000); // Section Index?
				writer.EndUncomparableSection();

				writer.Write(sectionRelativeOffset);

				// A method without a body counts as size 0, so the next function's offset does not
				// move.
				var functionSize = function.Definition.Body == null ? 0 : function.Definition.Body.CodeSize;
				writer.Write(functionSize);

				// Record i is taken from the original substream by position, so the original must
				// have at least as many records as there are functions.
				var sectionContributionData = readSectionContributionRecord(recordNumber);
				// Only bytes 12 to 27 of the original record are kept. The earlier fields are
				// written fresh just above.
				writeSectionContributionData(writer, sectionContributionData, 12, 16);

				recordNumber++;
				sectionRelativeOffset += functionSize;
			}
		}

		private void writeSectionMapSubstream(BinaryPdbWriter writer)
		{
			// Bytes 20 to 23 of the original map are replaced by the total code size of all
			// functions with bodies. Everything else is copied unchanged.
			writer.Write(_dataStore.SectionMapSubstream.Take(20).ToArray());
			writer.Write(_allModuleFunctions.Where(f => f.Definition.Body != null).Sum(f => f.Definition.Body.CodeSize));
			writer.Write(_dataStore.SectionMapSubstream.Skip(24).ToArray());
		}

		private void writeSectionContributionData(BinaryPdbWriter writer, byte[] record, int startIndex, int length)
		{
			for (int i = startIndex; i < (startIndex + length); i++)
				writer.Write(record[i]);
		}

		private byte[] readSectionContributionRecord(int recordIndex)
		{
			// Records are 28 bytes each and follow a 4-byte version word, so record 2 starts at
			// byte 60.
			var recordStart = (recordIndex * 28) + 4;
			var bytes= new byte[28];
			System.Array.Copy(_dataStore.SectionContributionSubstream, recordStart, bytes, 0, 28);
			return bytes;
		}

		private void writeDbiDebugHeader(BinaryPdbWriter writer)
		{
			// Write out the first 12 bytes
			for (int i = 0; i < 12; i++)
				writer.Write(_dataStore.DbiDebugHeader[i]);

			// Now, for some reason, they merge the 2 16-bit streams into the debug header
			writer.Write((ushort)0xFFFF);

			// Now write out the rest
			for (int i = 14; i < _dataStore.DbiDebugHeader.Length; i++)
				writer.Write(_dataStore.DbiDebugHeader[i]);
		}
        
		private void writeModules(BinaryPdbWriter writer)
		{
			foreach (var module in _modules)
			{
				writer.Write(0); // Unused
				writeDbiSecCon(writer);
				writer.Write((ushort)0); // Overlay Number
				writer.Write(module.StreamIndex); // Module Symbol Stream Index
				writer.Write(module.SizeOfFunctionData); // Size of local symbol debug info in Mod stream
				writer.Write(0); // C11 Bytes
				writer.Write(module.SizeOfLineData);
				// A ushort, so the count wraps past 65535 files.
				writer.Write(module.NumberOfFiles); // Number of files file index is mapped to - truncated to 64kb
				writer.AlignPositionTo32Bits();
				writer.BeginUncomparableSection();
				writer.Write(0); // Offset into file name table
				writer.EndUncomparableSection();
				writer.Write(0); // Source File Name Index // MSPDB7.10 extra 0xFF // MSPDB8.0 extra \0\0\0\0
				writer.Write(0); // Lowest 4 bytes of signature and age of PDB that contributed to this PDB
				writer.Write(module.ModuleNameInBytes); // Module Name - 28 bytes -- Always initially \0 for all modules, then \0libraryFilePath
				writer.Write((byte)0); // Trailing character from module name expression at line 599 of DbiDbg.cpp (1.08)
				writer.WriteUTF8String(module.ModuleObjectName); // Library's object name
				writer.AlignPositionTo32Bits();
			}
		}

		/// <summary>
		/// Writes a module's section contribution as an empty placeholder entry with fixed values.
		/// </summary>
		private void writeDbiSecCon(BinaryPdbWriter writer)
		{
			writer.Write((ushort)0xFFFF); // Section Number - Spec says should be 0, but consistently using 0xFFFF in MSPDB7.10 and 8.0
			writer.AlignPositionTo32Bits();
			writer.Write(0); // Offset
			writer.Write(System.UInt32.MaxValue); // Size
			writer.Write(0); // Flags
			writer.Write((ushort)0xFFFF); // Module Index
			writer.AlignPositionTo32Bits();
			writer.Write(0); // Data Cache - May be used for something else since it's in a union
			writer.Write(0); // Data Cache - May be used for something else since it's in a union
		}
	}
}
