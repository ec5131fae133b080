/*
 * An RDI element factory that builds RdiFrameControls for a selected scope frame, reordering its
 * arguments to match that constructor.
 */
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class VsRdiElementFactory : IRdiElementFactory
    {
        public RdiFrameControls CreateRdiScopeControls(RdiScopeFrame selectedFrame, bool isTopLevelScope, int scopeLineIndex, RdiRenderingSystem rdiRenderingSystem, RdiOverlay rdiOverlay)
        {
            return new RdiFrameControls(rdiRenderingSystem, isTopLevelScope, scopeLineIndex, rdiOverlay, selectedFrame);
        }
    }
}
