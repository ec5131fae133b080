/*
 * Declares PDB stream content that serializes itself through a BinaryPdbWriter.
 */
using nCrunch.Compiler.OldStaticManipulation.Symbols;

namespace nCrunch.Compiler.StaticManipulation.Symbols
{
    public interface IPdbDataStream
    {
        void WriteData(BinaryPdbWriter writer);
    }
}
