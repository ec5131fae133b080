/*
 * Fills a variable index with the slot index and name of each local variable declared in a
 * method's scopes. It starts at the method's first LocalScope row and walks the following rows
 * while they still belong to the same method.
 */
using nCrunch.Compiler.Cil.Symbols.Portable.Tables;

namespace nCrunch.Compiler.Cil.Symbols.Portable;

public class CilPortableSymbolsVariableIndexBuilder : ICilVariableIndexBuilder
{
    private readonly CilPortableSymbolsModule _module;

    public CilPortableSymbolsVariableIndexBuilder(CilPortableSymbolsModule module)
    {
        _module = module;
    }

    public void PopulateVariableIndexForMethod(CilVariableIndex variableIndex, uint methodTableRowIndex)
    {
        uint currentLocalScopeRowIndex = _module.LocalScopeTable!.GetFirstLocalScopeTableRowForMethod(methodTableRowIndex);
        // Row 0 means the method has no local scope rows, so nothing is added.
        if (currentLocalScopeRowIndex == 0)
        {
            return;
        }

        CilLocalScope currentLocalScope = _module.LocalScopeTable.GetRowByIndex(currentLocalScopeRowIndex);
        do
        {
            foreach (CilLocalVariable localVariable in currentLocalScope.LocalVariables)
            {
                variableIndex.AddVariable(localVariable.Index, localVariable.Name);
            }

            currentLocalScopeRowIndex++;
            // Rows are 1-based, so passing the row count means the last scope has already been
            // read.
            if (currentLocalScopeRowIndex > _module.LocalScopeTable.TableInfo.NumberOfRows)
            {
                break;
            }
            currentLocalScope = _module.LocalScopeTable.GetRowByIndex(currentLocalScopeRowIndex);
        } while (currentLocalScope.MethodDefRowIndex == methodTableRowIndex);
    }
}
