using nCrunch.Core.RuntimeDataInspection;
using nCrunch.VSAddIn.WpfUI.Rdi;

namespace nCrunch.RiderIntegration.Rdi;

/// <summary>
/// Creates the scope controls of each frame an RDI overlay shows in a Rider editor.
/// </summary>
public class RiderRdiElementFactory : IRdiElementFactory
{
	public RdiFrameControls CreateRdiScopeControls(RdiScopeFrame selectedFrame, bool isTopLevelScope, int scopeLineIndex, RdiRenderingSystem rdiRenderingSystem, RdiOverlay rdiOverlay)
	{
		return new RdiFrameControls(rdiRenderingSystem, isTopLevelScope, scopeLineIndex, rdiOverlay, selectedFrame);
	}
}
