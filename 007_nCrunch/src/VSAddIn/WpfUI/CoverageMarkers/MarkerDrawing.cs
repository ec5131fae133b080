/*
 * Pairs a style's raw drawing with the DrawingImage that the factory later builds around it.
 */
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
	public class MarkerDrawing
	{
		public MarkerDrawing(Drawing drawingImage)
		{
			Drawing = drawingImage;
		}

		public DrawingImage Image { get; set; }
		public Drawing Drawing { get; private set; }
	}
}
