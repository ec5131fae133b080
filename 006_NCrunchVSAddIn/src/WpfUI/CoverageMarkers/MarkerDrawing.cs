/*
 * Holds what a marker style produces: the raw Drawing and a horizontal center offset, both fixed
 * at construction, plus an Image that MarkerDrawingFactory assigns afterwards with the
 * hit-box-wrapped version.
 */
using System.Windows.Interop;
using System.Windows.Media;
using System.Drawing;
using nCrunch.Common;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public class MarkerDrawing
    {
        public MarkerDrawing(System.Windows.Media.Drawing drawingImage, double centerXOffset = 0.0)
        {
            Drawing = drawingImage;
            CenterXOffset = centerXOffset;
        }

        public DrawingImage Image { get; set; }
        public System.Windows.Media.Drawing Drawing { get;  private set; }
        public double CenterXOffset { get;  private set; }
    }
}
