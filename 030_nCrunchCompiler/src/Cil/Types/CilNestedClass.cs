/*
 * Lightweight view over one NestedClass metadata row that reads its two TypeDef row columns from
 * the module's image on demand.
 */
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Types
{
    public struct CilNestedClass
    {
        public CilNestedClass(CilModule module, CilAddress rowAddress)
        {
            _rowAddress = rowAddress;
            _module = module;
        }

        public uint NestedClassIndex
        {
            get
            {
                return _module.ReadTableIndex(_rowAddress, CilTableId.TypeDef);
            }
        }

        public uint EnclosingClassIndex
        {
            get
            {
                // The enclosing column follows the nested one, so it starts one TypeDef index
                // width (2 or 4 bytes) into the row.
                return _module.ReadTableIndex(_rowAddress + _module.GetTableIndexSize(CilTableId.TypeDef), CilTableId.TypeDef);
            }
        }

        private readonly CilAddress _rowAddress;
        private readonly CilModule _module;
    }
}
