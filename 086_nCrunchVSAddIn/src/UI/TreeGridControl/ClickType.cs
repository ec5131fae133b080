/*
 * Kinds of click that a tree grid distinguishes, with explicit values from zero to three.
 */
namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public enum ClickType
    {
        LeftClick = 0,
        RightClick = 1,
        ShiftClick = 2,
        ControlClick = 3
    }
}
