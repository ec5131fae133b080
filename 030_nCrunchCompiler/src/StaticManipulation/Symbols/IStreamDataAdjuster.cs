/*
 * Contract for a step that adjusts a SplitStream's data.
 */
namespace nCrunch.Compiler.StaticManipulation.Symbols
{
    internal interface IStreamDataAdjuster
    {
        void AdjustStreamData(SplitStream stream);
    }
}
