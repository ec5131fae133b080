/*
 * Declares a style that produces a MarkerDrawing for a given drawing specification.
 */
namespace nCrunch.VSIntegration2010.CoverageMarkers
{
    public interface IMarkerStyle
    {
        MarkerDrawing GetDrawing(MarkerDrawingSpecification specification);
    }
}
