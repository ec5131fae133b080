namespace nCrunch.Compiler.Cil.Methods
{
    /// <summary>
    /// Cached per MethodDef row; Unknown (0) until the method body has been examined.
    /// </summary>
    public enum MethodSideEffectState : byte
    {
        Unknown = 0,
        NoSideEffects = 1,
        HasPossibleSideEffects = 2
    }
}
