/*
 * Holds one public static integer, DebuggerIgnore, for manipulation code.
 */
namespace nCrunch.Compiler.OldStaticManipulation
{
    public static class ManipulationConsts
    {
        public static int DebuggerIgnore = 16707566;
    }
}
