namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    /// <summary>
    /// Kind byte of a compiler custom debug information record in a Windows PDB.
    /// </summary>
    public enum CilLegacyPdbCustomMetadataItemKind : byte
    {
        UsingInfo = 0,
        ForwardInfo = 1,
        ForwardToModuleInfo = 2,
        StateMachineHoistedLocalScopes = 3,
        ForwardIterator = 4,
        DynamicLocals = 5,
        EditAndContinueSlotMap = 6,
        EditAndContinueLambdaMap = 7,
        TupleElementNames = 8
    }
}
