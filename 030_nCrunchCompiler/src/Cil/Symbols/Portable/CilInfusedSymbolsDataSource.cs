/*
 * Serves symbol readers for a portable symbols module that is already loaded. The constructor
 * keeps the module, and the sequence point handler and the sequence point index it creates are
 * both built over that same module, so they read the same tables.
 */
using System;
using System.Text;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil.Manipulation;

namespace nCrunch.Compiler.Cil.Symbols.Portable
{
    public class CilInfusedSymbolsDataSource : ICilSymbolsDataSource
    {
        private readonly CilPortableSymbolsModule _module;

        public CilInfusedSymbolsDataSource(CilPortableSymbolsModule module)
        {
            _module = module;
        }

        public ICilSymbolsManipulator CreateManipulator(CilManipulationOperation manipulationOperation, FilePath targetPdbFile)
        {
            throw new NotImplementedException();
        }

        public ICilSequencePointHandler CreateSequencePointHandler()
        {
            return new CilPortableSequencePointHandler(_module);
        }

        public ICilSequencePointIndex CreateSequencePointIndex()
        {
            return new CilPortableSequencePointIndex(_module);
        }

        public ICilVariableIndexBuilder CreateVariableIndexBuilder()
        {
            throw new NotImplementedException();
        }

        public void DumpAsText(StringBuilder output)
        {
            throw new NotImplementedException();
        }
    }
}
