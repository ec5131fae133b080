/*
 * Event metadata table that turns each row's address and index into a CilEvent view.
 */
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.MappedSemantics
{
	public class CilEventTable : CilTable<CilEvent, CilModule>
	{
		public CilEventTable(CilModule module, CilTableInfo tableInfo)
			: base(module, tableInfo)
		{
		}

		protected override CilEvent ResolveRow(CilAddress rowAddress, uint tableRowIndex)
		{
			return new CilEvent(Module, rowAddress, tableRowIndex);
		}
	}
}
