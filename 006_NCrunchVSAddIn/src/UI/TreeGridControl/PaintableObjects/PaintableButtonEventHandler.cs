/*
 * Signature for handlers that receive the paintable image of the button raising the event.
 */
namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
  public delegate void PaintableButtonEventHandler( PaintableImage buttonImage );
}
