/*
 * Per-table record of appended rows: a lazily made buffer of their data, the table's starting row
 * count and how many rows have been handed out. As a struct, changes persist only when made on the
 * stored value, such as an array element, not on a copy.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Manipulation
{
	public struct CilTableStructureAdjustment
	{
		public CilManipulationBuffer NewRowData;
		public uint InitialRows;
		public uint RowsAdded;

		public uint GetNextRowIndex()
		{
			// Example: with InitialRows 10, the first call returns 11 and the second 12.
			RowsAdded++;
			return InitialRows + RowsAdded;
		}

		public CilManipulationBuffer GetNewRowData(uint initialBufferSize)
		{
			// initialBufferSize only matters on the first call; later calls return the existing
			// buffer.
			if (NewRowData != null)
				return NewRowData;

			NewRowData = new CilManipulationBuffer(initialBufferSize, 0);
			return NewRowData;
		}

		public override string ToString()
		{
			if (InitialRows == 0 && RowsAdded == 0)
				return "(null)";

			return "[" + InitialRows + " + " + RowsAdded + "]";
		}
	}
}
