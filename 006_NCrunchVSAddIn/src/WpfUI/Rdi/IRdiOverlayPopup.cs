/*
 * Declares telling an overlay popup whether it is currently off screen.
 */
namespace nCrunch.VSAddIn.WpfUI.Rdi
{
  public interface IRdiOverlayPopup
  {
    void SetOffscreenState( bool isOffscreen );
  }
}
