/*
 * Fills a variable index with the local slot indices and names of one method by walking its PDB
 * scope tree depth-first, adding each scope's slots before its nested scopes.
 */
namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public class CilLegacySymbolsVariableIndexBuilder : ICilVariableIndexBuilder
    {
        private CilLegacySymbolsDataSource _dataSource;

        public CilLegacySymbolsVariableIndexBuilder(CilLegacySymbolsDataSource dataSource)
        {
            _dataSource = dataSource;
        }

        public void PopulateVariableIndexForMethod(CilVariableIndex variableIndex, uint methodTableRowIndex)
        {
            // The indexer throws KeyNotFoundException when the method has no function record,
            // whereas the manipulator skips such methods.
            var function = _dataSource.FunctionsByMethodTableIndex[methodTableRowIndex];
            
            foreach (var firstLayerScope in function.Scopes)
                populateVariableIndex(variableIndex, firstLayerScope);
        }

        private void populateVariableIndex(CilVariableIndex variableIndex, CilLegacyPdbScope scope)
        {
            foreach (var slot in scope.Slots)
                variableIndex.AddVariable((int) slot.Index, slot.Name);

            foreach (var nestedScope in scope.NestedScopes)
                populateVariableIndex(variableIndex, nestedScope);
        }
    }
}
