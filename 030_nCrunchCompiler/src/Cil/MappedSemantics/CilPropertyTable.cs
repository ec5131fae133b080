using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.MappedSemantics
{
	/// <summary>
	/// Resolves each Property table row to a CilProperty that reads its columns lazily.
	/// </summary>
	public class CilPropertyTable : CilTable<CilProperty, CilModule>
	{
		public CilPropertyTable(CilModule module, CilTableInfo tableInfo)
			: base(module, tableInfo)
		{
		}

		protected override CilProperty ResolveRow(CilAddress rowAddress, uint tableRowIndex)
		{
			return new CilProperty(Module, rowAddress, tableRowIndex);
		}
	}
}
