/*
 * Declares showing and hiding cached popup windows, a visibility check and the workflow they use.
 */
namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
  public interface IPopupWindowCache
  {
    bool WindowIsVisible();
    void ShowWindow( CornerPopupLayout layout );
    void HideWindows();
    void SetWorkflow( CornerPopupWorkflow workflow );
  }
}
