/*
 * Marker style contract that produces a MarkerDrawing for a given drawing specification.
 */
namespace nCrunch.WpfUI.CoverageMarkers
{
	public interface IMarkerStyle
	{
		MarkerDrawing GetDrawing(MarkerDrawingSpecification specification);
	}
}
