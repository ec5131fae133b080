/*
 * Declares returning the marker drawing that matches a drawing specification.
 */
namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
  public interface IMarkerDrawingFactory
  {
    MarkerDrawing GetDrawingBySpecification( MarkerDrawingSpecification specification );
  }
}
