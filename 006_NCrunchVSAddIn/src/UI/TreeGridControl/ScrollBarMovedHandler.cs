/*
 * Signature for scroll bar movement events, carrying ScrollBarMovedEventArgs.
 */
namespace nCrunch.VSAddIn.UI.TreeGridControl
{
  public delegate void ScrollBarMovedHandler( object sender, ScrollBarMovedEventArgs e );
}
