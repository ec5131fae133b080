/*
 * Callback that receives the image of the painted button that raised the event.
 */
namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    public delegate void PaintableButtonEventHandler(PaintableImage buttonImage);
}
