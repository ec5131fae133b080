namespace nCrunch.Compiler.Cil.Methods
{
    /// <summary>
    /// Semantics of a MethodSemantics row (ECMA-335 II.23.1.12).
    /// </summary>
    [System.Flags]
    public enum CilMethodSemanticsAttributes : ushort
    {
        PropertySetter = 0x0001,
        PropertyGetter = 0x0002,
        Other = 0x0004,
        EventAddOn = 0x0008,
        EventRemoveOn = 0x0010,
        EventFire = 0x0020
    }
}
