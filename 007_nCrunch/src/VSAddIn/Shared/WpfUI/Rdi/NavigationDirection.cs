/*
 * Direction of a navigation step, or NotApplicable when none applies.
 */
namespace nCrunch.VSAddIn.Shared.WpfUI.Rdi
{
    public enum NavigationDirection
    {
        NotApplicable,
        Forwards,
        Backwards
    }
}
