/*
 * Fills a given CilVariableIndex from the symbols of one MethodDef row.
 */
namespace nCrunch.Compiler.Cil.Symbols
{
    public interface ICilVariableIndexBuilder
    {
        void PopulateVariableIndexForMethod(CilVariableIndex variableIndex, uint methodTableRowIndex);
    }
}
