/*
 * A metadata table whose rows each hold a blob index; each row resolves to a
 * CilMethodVariablesSignature over that blob.
 */
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Methods
{
	public class CilSignatureTable : CilTable<CilMethodVariablesSignature, CilModule>
	{
		public CilSignatureTable(CilModule module, CilTableInfo tableInfo) : base(module, tableInfo)
		{
		}

		protected override CilMethodVariablesSignature ResolveRow(CilAddress rowAddress, uint tableRowIndex)
		{
			return new CilMethodVariablesSignature(Module.ReadBlobAsAddress(rowAddress), Module);
		}
	}
}
