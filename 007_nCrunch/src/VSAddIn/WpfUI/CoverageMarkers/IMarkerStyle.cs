/*
 * One marker shape, which builds its drawing from a specification.
 */
using nCrunch.Core.Configuration;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public interface IMarkerStyle
    {
        MarkerDrawing GetDrawing( MarkerDrawingSpecification specification );
    }
}
