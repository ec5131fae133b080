/*
 * Shows corner popup windows with a layout, hides them, and reports whether one is visible.
 */
namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
    public interface IPopupWindowCache
    {
        bool WindowIsVisible();
        void ShowWindow(CornerPopupLayout layout);
        void HideWindows();
    }
}
