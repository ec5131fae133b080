/*
 * Declares a lookup that turns a marker drawing specification into a MarkerDrawing.
 */
namespace nCrunch.VSIntegration2010.CoverageMarkers
{
    public interface IMarkerDrawingFactory
    {
        MarkerDrawing GetDrawingBySpecification(MarkerDrawingSpecification specification);
    }
}
