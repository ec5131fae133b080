/*
 * A PDB stream section that serialises itself through a BinaryPdbWriter.
 */
namespace nCrunch.Compiler.OldStaticManipulation.Symbols
{
    public interface IPdbDataStream
    {
        void WriteData(BinaryPdbWriter writer);
    }
}
