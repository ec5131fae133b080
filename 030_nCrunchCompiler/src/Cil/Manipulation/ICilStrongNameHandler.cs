using nCrunch.Compiler.Cil.FileStructure;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Manipulation
{
    /// <summary>
    /// Decides what becomes of a strong name signature once the assembly's bytes have changed and
    /// the signature no longer matches them.
    /// </summary>
    public interface ICilStrongNameHandler
    {
        void HandleStrongNameForManipulatedAssembly(CilAssembly sourceAssembly, CilManipulatedFileContent outputFileContent, CliHeader targetFileCilHeader, CilTableStructure targetTableStructure, CilAddress assemblyNameAddress);
    }
}
