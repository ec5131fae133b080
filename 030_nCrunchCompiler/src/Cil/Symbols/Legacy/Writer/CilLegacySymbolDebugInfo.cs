/*
 * Pairs the debug directory entry with the data bytes the symbol writer returns, so GetDebugInfo
 * yields them as one result.
 */
namespace nCrunch.Compiler.Cil.Symbols.Legacy.Writer
{
    public class CilLegacySymbolDebugInfo
    {
        public readonly ImageDebugDirectory Directory;
        public readonly byte[] Info;

        public CilLegacySymbolDebugInfo(ImageDebugDirectory directory, byte[] info)
        {
            Directory = directory;
            Info = info;
        }
    }
}
