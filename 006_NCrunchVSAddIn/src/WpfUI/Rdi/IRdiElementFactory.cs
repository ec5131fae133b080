/*
 * Declares creating the controls for a selected scope frame, given its top-level flag, line index,
 * rendering system and overlay.
 */
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
  public interface IRdiElementFactory
  {
    RdiFrameControls CreateRdiScopeControls( RdiScopeFrame selectedFrame, bool isTopLevelScope, int scopeLineIndex, RdiRenderingSystem rdiRenderingSystem, RdiOverlay rdiOverlay );
  }
}
