using System;

namespace nCrunch.Common.Settings
{
    /// <summary>
    /// The untyped view of a Setting: its identity and description, where it applies (Kind) and
    /// where it is stored (PrimaryKind), and the conversion of its values to and from text.
    /// </summary>
    public interface ISetting
    {
        string Id { get; }
        string Name { get; }
        string Category { get; }
        string Description { get; }
        ISettingChangeHandler ChangeHandler { get; }
        SettingKind Kind { get; }
        SettingKind PrimaryKind { get; }
        Type ValueType { get; }
        object GetDefaultValue();
        string ConvertSettingValueToString(object settingValue);
        object ParseSettingValueString(string value);
        object ParseScalarSettingValueString(string value);
    }
}
