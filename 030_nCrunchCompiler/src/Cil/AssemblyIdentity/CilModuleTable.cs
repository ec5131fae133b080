/*
 * Checks only that the module table has exactly one row and throws a format exception otherwise.
 * None of the constructor's arguments are stored.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.AssemblyIdentity
{
    public struct CilModuleTable
    {
        public CilModuleTable(CilModule module, uint tableOffset, uint numberOfRows)
        {
            if (numberOfRows != 1)
                throw new CilFormatException("CIL structure is invalid - Module table should only have one row (found " + numberOfRows + ")");
        }
    }
}
