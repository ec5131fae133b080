/*
 * Tracks where each added name starts in a table of null-terminated UTF-8 strings, indexed by the
 * order the names were added. Adding "/LinkInfo" then "/names" gives starts 0 and 10 and a table
 * length of 17; a duplicate name gets a second entry.
 */
using System.Collections.Generic;
using System.Text;

namespace nCrunch.Compiler.StaticManipulation.Symbols.DataStreams
{
	internal class NameTable
	{
		private int _tableLength = 0;
		private IList<int> _nameStartPositionsByNameIndex = new List<int>();

		public void AddToTable(string name)
		{
			_nameStartPositionsByNameIndex.Add(_tableLength);
			var nameSizeInBytes = Encoding.UTF8.GetBytes(name).Length + 1; // + 1 for null terminator
			_tableLength += nameSizeInBytes;
		}

		public int GetNameStartByIndex(int index)
		{
			return _nameStartPositionsByNameIndex[index];
		}

		public int TableLength { get { return _tableLength; } }
		public int NumberOfEntries { get { return _nameStartPositionsByNameIndex.Count; } }
	}
}
