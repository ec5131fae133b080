/*
 * Corner popup contract: show it with a layout, hide it, and report whether it is visible.
 */
namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
    public interface ICornerPopupWindow
    {
        void ShowWindow(CornerPopupLayout layout);
        void HideWindow();
        bool IsVisible { get; }
    }
}
