/*
 * Contract for producing a marker drawing from a drawing specification.
 */
using nCrunch.Core.Configuration;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public interface IMarkerDrawingFactory
    {
        MarkerDrawing GetDrawingBySpecification( MarkerDrawingSpecification specification );
    }
}
