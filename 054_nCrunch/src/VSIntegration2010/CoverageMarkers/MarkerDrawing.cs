/*
 * Holds a marker's drawing, its two margins, and the Image that the factory assembles from the
 * drawing.
 */
using System.Windows.Media;

namespace nCrunch.VSIntegration2010.CoverageMarkers
{
  public partial class MarkerDrawing
  {
    public DrawingImage Image { get; set; }
    public Drawing Drawing { get; private set; }
    public double LeftMargin { get; private set; }
    public double TopMargin { get; private set; }
  }
}
