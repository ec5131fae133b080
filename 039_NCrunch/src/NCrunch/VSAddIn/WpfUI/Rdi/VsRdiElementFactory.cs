/*
 * Creates RDI frame controls for a scope by passing the frame, top-level flag, line index,
 * rendering system and overlay to the RdiFrameControls constructor.
 */
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class VsRdiElementFactory : IRdiElementFactory
    {
        public RdiFrameControls CreateRdiScopeControls( RdiScopeFrame selectedFrame, bool isTopLevelScope, int scopeLineIndex, RdiRenderingSystem rdiRenderingSystem, RdiOverlay rdiOverlay )
        {
            return new RdiFrameControls( rdiRenderingSystem, isTopLevelScope, scopeLineIndex, rdiOverlay, selectedFrame );
        }
    }
}
