/*
 * Exposes a setting row's selected value alongside its effective value, both untyped.
 */
namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public interface ISettingRow
    {
        object SelectedValue { get; }
        object EffectiveValue { get; }
    }
}
