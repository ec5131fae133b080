/*
 * Declares a corner popup window that can be shown with a layout or hidden, and that has text
 * content and a size. Labels and link labels can be added or removed. It also exposes label
 * geometry, font and scaling factor for laying out content.
 */
using System.Drawing;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
  public interface ICornerPopupWindow
  {
    void ShowWindow( CornerPopupLayout layout );
    void HideWindow();

    bool IsVisible { get; }
    string Content { get; set; }

    void ClearLinkLabels();
    void RemoveControl( Control control );
    void SetDimensions( int width, int height );

    Size LabelSize { get; }
    Point LabelLocation { get; }
    double ScalingFactor { get; }
    Font Font { get; }

    int Width { get; set; }
    int Height { get; set; }

    void AddLinkLabel( LinkLabel linkLabel );
    void AddLabel( Label label );
  }
}
