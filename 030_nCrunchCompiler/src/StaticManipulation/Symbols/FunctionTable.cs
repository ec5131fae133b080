/*
 * Parses a raw table of function records into FunctionTableEntry objects, tags each with the
 * metadata token found for its address, and writes them back in the order they were read.
 * SetFunctionOffset changes the offset on every entry sharing a token, so it must run before Write
 * for the new offsets to be emitted.
 */
using System.Collections.Generic;
using System.IO;
using nCrunch.Common.Containers;
using nCrunch.Compiler.OldStaticManipulation.Symbols;

namespace nCrunch.Compiler.StaticManipulation.Symbols
{
	internal class FunctionTable
	{
		private readonly IList<FunctionTableEntry> _entries = new List<FunctionTableEntry>();
		private readonly IDictionary<uint, IList<FunctionTableEntry>> _entriesByToken = new Dictionary<uint, IList<FunctionTableEntry>>();

		public FunctionTable(byte[] tableData, IDictionary<FunctionAddress, uint> functionTokensByAddress)
		{
			readFunctionTable(tableData, functionTokensByAddress);
		}

		private void readFunctionTable(byte[] tableData, IDictionary<FunctionAddress, uint> functionTokensByAddress)
		{
			var tableStream = new MemoryStream(tableData);
			using (var reader = new BinaryPdbReader(tableStream))
			{
				while (tableStream.Position < tableStream.Length)
				{
					var functionEntry = new FunctionTableEntry(reader);
					// An address with no token in the map throws, so the map has to cover every
					// record in the table.
					functionEntry.Token = functionTokensByAddress[functionEntry.Address];
					addFunctionEntry(functionEntry);
				}
			}
		}

		/// <summary>
		/// Several entries may share a token; the per-token list lets SetFunctionOffset reach all
		/// of them, while _entries keeps the read order for Write.
		/// </summary>
		private void addFunctionEntry(FunctionTableEntry entry)
		{
			_entries.Add(entry);

			var existingTokenEntries = _entriesByToken.TryGet(entry.Token);
			if (existingTokenEntries == null)
			{
				existingTokenEntries = new List<FunctionTableEntry>();
				_entriesByToken.Add(entry.Token, existingTokenEntries);
			}
			existingTokenEntries.Add(entry);
		}

		public void Write(BinaryPdbWriter writer)
		{
			foreach (var tableEntry in _entries)
				tableEntry.Write(writer);
		}

		public void SetFunctionOffset(uint functionToken, uint offset)
		{
			// An unknown token throws, because the dictionary indexer is used rather than a
			// lookup.
			foreach (var entry in _entriesByToken[functionToken])
				entry.Address.FunctionOffsetInModule = offset;
		}
	}
}
