/*
 * Declares a setting row that exposes both its selected value and its effective value as untyped
 * objects.
 */
namespace nCrunch.VSAddIn.UI.ConfigTree
{
  public interface ISettingRow
  {
    object SelectedValue { get; }
    object EffectiveValue { get; }
  }
}
