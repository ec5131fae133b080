namespace nCrunch.Compiler.InlineDirectives
{
    /// <summary>
    /// The value an inline directive gives a boolean setting for a line. Default (also 0, the value
    /// of lines without a directive) leaves the setting as configured; True and False name On and
    /// Off where the value is read as a setting.
    /// </summary>
    public enum BoolSettingValue : byte
    {
        Default = 0,
        Indeterminate = Default,
        Off = 1,
        False = Off,
        On = 2,
        True = On
    }
}
