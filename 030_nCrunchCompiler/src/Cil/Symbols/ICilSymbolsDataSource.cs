using System.Text;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil.Manipulation;

namespace nCrunch.Compiler.Cil.Symbols
{
    /// <summary>
    /// The debug symbols loaded for a module (Windows PDB, portable PDB or symbols embedded in the
    /// module), handing out readers and a rewriter over them.
    /// </summary>
    public interface ICilSymbolsDataSource
    {
        ICilSymbolsManipulator CreateManipulator(CilManipulationOperation manipulationOperation, FilePath targetPdbFile);
        ICilSequencePointHandler CreateSequencePointHandler();
        ICilSequencePointIndex CreateSequencePointIndex();
        ICilVariableIndexBuilder CreateVariableIndexBuilder();
        void DumpAsText(StringBuilder output);
    }
}
