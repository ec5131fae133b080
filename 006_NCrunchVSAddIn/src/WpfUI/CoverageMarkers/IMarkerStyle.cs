/*
 * Declares how a marker style produces its drawing from a specification.
 */
namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
  public interface IMarkerStyle
  {
    MarkerDrawing GetDrawing( MarkerDrawingSpecification specification );
  }
}
