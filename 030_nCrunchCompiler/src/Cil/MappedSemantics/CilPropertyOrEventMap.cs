/*
 * A view over one property or event map row: the parent TypeDef index followed by the start of its
 * list.
 */
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.MappedSemantics
{
	public struct CilPropertyOrEventMap
	{
		private readonly CilModule _module;
		private readonly CilAddress _address;

		public CilPropertyOrEventMap(CilModule module, CilAddress address)
		{
			_address = address;
			_module = module;
		}

		public uint ParentTypeDefRowIndex
		{
			get { return _module.ReadTableIndex(_address, CilTableId.TypeDef); }
		}

		public uint ListStartIndex
		{
			// Starts after the parent index, whose width follows the TypeDef table size, and is
			// read as a Property table index.
			get { return _module.ReadTableIndex(_address + _module.GetTableIndexSize(CilTableId.TypeDef), CilTableId.Property); }
		}
	}
}
