using nCrunch.Common.EventPiping;

using nCrunch.RiderIntegration.Events;

namespace nCrunch.RiderIntegration;

/// <summary>
/// One of the plug-in's tool windows as Rider shows it: showing it asks Rider to open its tool
/// window of that name, which then asks for the window's content (RiderToolwindowLauncher).
/// </summary>
public class RiderWindowFrameWrapper : IVsWindowFrameWrapper
{
	private readonly string _toolWindowName;

	public RiderWindowFrameWrapper(string toolWindowName)
	{
		_toolWindowName = toolWindowName;
	}

	public void Show()
	{
		EventRouter.Publish(new RiderShowToolWindowEvent(_toolWindowName));
	}
}
