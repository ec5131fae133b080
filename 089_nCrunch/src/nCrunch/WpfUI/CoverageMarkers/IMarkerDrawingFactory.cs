/*
 * Contract that turns a marker drawing specification into a MarkerDrawing.
 */
namespace nCrunch.WpfUI.CoverageMarkers
{
	public interface IMarkerDrawingFactory
	{
		MarkerDrawing GetDrawingBySpecification(MarkerDrawingSpecification specification);
	}
}
