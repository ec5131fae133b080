/*
 * Callback raised when a scroll bar moves; ScrollBarMovedEventArgs carries the details.
 */
namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public delegate void ScrollBarMovedHandler(object sender, ScrollBarMovedEventArgs e);
}
