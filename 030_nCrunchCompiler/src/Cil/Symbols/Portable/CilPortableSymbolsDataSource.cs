/*
 * Parses portable PDB bytes as a metadata root starting at offset 0 and wraps them in one
 * CilPortableSymbolsModule. It hands that same module to each portable-symbol helper it creates,
 * so they all read the same parsed tables and heaps.
 */
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Utility;
using System.Text;
using nCrunch.Compiler.Cil.FileStructure;

namespace nCrunch.Compiler.Cil.Symbols.Portable;

public class CilPortableSymbolsDataSource : ICilSymbolsDataSource
{
    public readonly CilPortableSymbolsModule SymbolsModule;

    public CilPortableSymbolsDataSource(byte[] pdbFileContent, CilModule parentModule)
    {
        // The whole PDB file is the metadata root, so parsing starts at byte 0 of the content.
        var metadataRoot = new CilMetadataRoot(new CilAddress(pdbFileContent, 0));
        SymbolsModule = new CilPortableSymbolsModule(metadataRoot, parentModule);
    }

    public ICilSymbolsManipulator CreateManipulator(
        CilManipulationOperation manipulationOperation,
        FilePath targetPdbFile)
    {
        // Each call returns a new manipulator with its own blob buffer and pending changes, built
        // over the shared module.
        return new CilPortableSymbolsManipulator(SymbolsModule, targetPdbFile);
    }

    public ICilSequencePointHandler CreateSequencePointHandler()
    {
        return new CilPortableSequencePointHandler(SymbolsModule);
    }

    public ICilSequencePointIndex CreateSequencePointIndex()
    {
        return new CilPortableSequencePointIndex(SymbolsModule);
    }

    public ICilVariableIndexBuilder CreateVariableIndexBuilder()
    {
        return new CilPortableSymbolsVariableIndexBuilder(SymbolsModule);
    }

    public void DumpAsText(StringBuilder output)
    {
        // The dump operation is built over the module's raw bytes. The module writes its heaps and
        // tables into it, and only then is the collected text copied into the output.
        var outputOperation = new CilTextDumpOperation(SymbolsModule.RawData);
        SymbolsModule.DumpAsText(outputOperation);
        outputOperation.DumpData(output);
    }
}
