/*
 * Adapts a FunctionTable to the data-stream interface by handing WriteData to the table's own
 * Write.
 */
using nCrunch.Compiler.OldStaticManipulation.Symbols;

namespace nCrunch.Compiler.StaticManipulation.Symbols.DataStreams
{
	internal class FunctionTableDataStream : IPdbDataStream
	{
		public FunctionTableDataStream(FunctionTable table)
		{
			_table = table;
		}

		public void WriteData(BinaryPdbWriter writer)
		{
			_table.Write(writer);
		}

		private FunctionTable _table;
	}
}
