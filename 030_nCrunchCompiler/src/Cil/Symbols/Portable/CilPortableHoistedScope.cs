namespace nCrunch.Compiler.Cil.Symbols.Portable
{
    /// <summary>
    /// One record of a state machine hoisted local scopes blob: the IL range in which a hoisted
    /// local is in scope.
    /// </summary>
    public struct CilPortableHoistedScope
    {
        public uint StartOffset;
        public uint Length;
    }
}
