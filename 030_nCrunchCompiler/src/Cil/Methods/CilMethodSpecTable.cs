/*
 * Exposes the MethodSpec metadata table, resolving each row address into a CilMethodSpec bound to
 * the owning module.
 */
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;
namespace nCrunch.Compiler.Cil.Methods
{
	public class CilMethodSpecTable: CilTable<CilMethodSpec,CilModule>
	{
		public CilMethodSpecTable(CilModule module, CilTableInfo tableInfo)
			: base(module, tableInfo)
		{
		}

		protected override CilMethodSpec ResolveRow(CilAddress rowAddress, uint tableRowIndex)
		{
			return new CilMethodSpec(Module, rowAddress);
		}
	}
}
