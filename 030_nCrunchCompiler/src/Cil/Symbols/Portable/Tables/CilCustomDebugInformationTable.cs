/*
 * Reads CustomDebugInformation rows and builds, on first use, a map from MethodDebugInformation
 * row index to the 1-based row of that method's hoisted-local-scopes record. GetHoistedScope
 * returns the row itself, and GetHoistedTableIndex returns its index. Both share the same lazily
 * built map.
 */
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Portable.Tables;

public class CilCustomDebugInformationTable : CilTable<CilCustomDebugInformation, CilPortableSymbolsModule>
{
    /// <summary>
    /// Stays null until the first lookup. It has one slot per MethodDebugInformation row plus slot
    /// 0.
    /// </summary>
    private uint?[] _hoistedScopesByMethodTableIndex;

    public CilCustomDebugInformationTable(CilPortableSymbolsModule module, CilTableInfo tableInfo) : base(module, tableInfo)
    {
    }

    protected override CilCustomDebugInformation ResolveRow(CilAddress rowAddress, uint tableRowIndex)
    {
        return new CilCustomDebugInformation(rowAddress, Module);
    }

    public void DumpAsText(CilTextDumpOperation dumpOperation)
    {
        foreach (CilCustomDebugInformation customDebugInformation in this)
        {
            customDebugInformation.DumpAsText(dumpOperation);
        }
    }

    public CilCustomDebugInformation? GetHoistedScope(uint methodTableIndex)
    {
        if (_hoistedScopesByMethodTableIndex == null)
        {
            indexHoistedScopes();
        }

        uint? recordIndex = _hoistedScopesByMethodTableIndex[methodTableIndex];
        if (recordIndex == null)
        {
            return null;
        }

        return GetRowByIndex(recordIndex.Value);
    }

    public uint? GetHoistedTableIndex(uint methodTableIndex)
    {
        if (_hoistedScopesByMethodTableIndex == null)
        {
            indexHoistedScopes();
        }
        return _hoistedScopesByMethodTableIndex[methodTableIndex];
    }

    private void indexHoistedScopes()
    {
        var hoistedScopesByMethodTableIndex = new uint?[Module.TableInfo[(int)CilTableId.MethodDebugInformation].NumberOfRows+1];

        uint? hoistedLocalScopesGuidHeapOffset = Module.HoistedLocalScopesGuidHeapOffset;
        uint currentCustomDebugInformationTableIndex = 1;

        foreach (CilCustomDebugInformation row in this)
        {
            // A row counts only when its Kind equals the GUID heap offset the module found for
            // hoisted local scopes.
            if (row.Kind == hoistedLocalScopesGuidHeapOffset)
            {
                // Only parents whose coded parent kind is the default value are indexed. The
                // parent's table index is then used as the method slot.
                if (row.ParentType.ParentType == default)
                {
                    // When several rows match the same method, the last row in table order is the
                    // one kept.
                    hoistedScopesByMethodTableIndex[row.ParentType.TableIndex] = currentCustomDebugInformationTableIndex;
                }
            }

            currentCustomDebugInformationTableIndex++;
        }

        // The field is set only after the scan finishes, so later calls reuse the complete map.
        _hoistedScopesByMethodTableIndex = hoistedScopesByMethodTableIndex;
    }
}
