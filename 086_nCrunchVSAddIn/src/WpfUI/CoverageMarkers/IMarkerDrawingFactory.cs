/*
 * Produces the marker drawing that matches a drawing specification, giving callers a single entry
 * point for coverage marker visuals.
 */
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Core.Configuration;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public interface IMarkerDrawingFactory
    {
        MarkerDrawing GetDrawingBySpecification(MarkerDrawingSpecification specification);
    }
}
