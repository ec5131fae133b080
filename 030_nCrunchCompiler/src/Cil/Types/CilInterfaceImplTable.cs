/*
 * Answers which interfaces a type definition implements by scanning the InterfaceImpl metadata
 * table once and indexing its rows by the implementing TypeDef row. The first call to either query
 * method builds that index lazily from the raw table bytes, and later calls reuse it. New rows can
 * also be emitted through the static writer, which uses no instance state.
 */
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;


namespace nCrunch.Compiler.Cil.Types
{
    public class CilInterfaceImplTable
    {
        public CilInterfaceImplTable(CilModule module, CilTableInfo tableInfo)
        {
            _module = module;
            _tableInfo = tableInfo;
        }

        /// <summary>
        /// Writes the row's two columns in table order, the TypeDef row first and then the
        /// TypeDefOrRef coded index, each as a full 32-bit value whatever the module's index
        /// widths.
        /// </summary>
        public static void WriteNewRow(CilManipulationBuffer buffer, uint typeDefRowIndex, CilTypeDefOrRefIndex interfaceToReference)
        {
            buffer.WriteUInt32(typeDefRowIndex);
            buffer.WriteUInt32(interfaceToReference.CodedIndex);
        }      

        public CilChainedHashedIndexEnumerable<CilTypeDefOrRefIndex> GetInterfacesImplementedByType(uint typeDefTableIndex)
        {
            if (_interfacesByImplementingType == null)
                createInterfaceImplIndex();
            return _interfacesByImplementingType.GetItems(typeDefTableIndex);
        }

        /// <summary>
        /// Hash of all interface entries stored under the type's row, built from the referenced
        /// type ids passed to AddIndexEntry when the index was filled.
        /// </summary>
        public ulong GetInterfaceImplementationHash(uint typeDefTableIndex)
        {
            if (_interfacesByImplementingType == null)
                createInterfaceImplIndex();
            return _interfacesByImplementingType.GetHashOfAllItemsForKey(typeDefTableIndex);
        }

        private void createInterfaceImplIndex()
        {
            // Created with the TypeDef row count plus one because row indexes are 1-based; for
            // example, 5 type rows give keys 1 to 5 and need 6 slots.
            var index = new CilChainedHashedIndex<CilTypeDefOrRefIndex>(_module.TypeDefTable.TableInfo.NumberOfRows + 1);
            var addr = _tableInfo.TableAddress;
            // Rows are fixed-width and read back to back, so each column read must advance the
            // cursor by exactly the width the module uses for it, 2 or 4 bytes.
            for (uint i=1 ; i <= _tableInfo.NumberOfRows; i++)
            {
                uint typeDefIndex;
                {
                    if (_module.GetTableIndexSize(CilTableId.TypeDef) == 2)
                        typeDefIndex = addr.ReadUInt16AndAdvance();
                    else
                        typeDefIndex = addr.ReadUInt32AndAdvance();
                }
                CilTypeDefOrRefIndex interfaceToImplement;
                {
                    if (_module.GetCodedIndexSize(CilCodedIndexType.TypeDefOrRef) == 2)
                        interfaceToImplement = new CilTypeDefOrRefIndex(addr.ReadUInt16AndAdvance());
                    else
                        interfaceToImplement = new CilTypeDefOrRefIndex(addr.ReadUInt32AndAdvance());
                }

                index.AddIndexEntry(typeDefIndex, interfaceToImplement, interfaceToImplement.GetReferencedTypeId(_module));
            }
            // Published only after every row is added, so a reader of the volatile field sees
            // either null or a complete index.
            _interfacesByImplementingType = index;
        }

        private volatile CilChainedHashedIndex<CilTypeDefOrRefIndex> _interfacesByImplementingType;
        private readonly CilModule _module;
        private readonly CilTableInfo _tableInfo;
    }
}
