using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common.EventPiping;
using nCrunch.RiderIntegration.Events;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.GridManagement;
using nCrunch.VSAddIn.UI.HotSpots;
using nCrunch.VSAddIn.UI.MetricsTree;
using nCrunch.VSAddIn.UI.ProcessingQueue;
using nCrunch.VSAddIn.UI.RuntimeDataInspection;
using nCrunch.VSAddIn.UI.StatusIndicator;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.RiderIntegration;

/// <summary>
/// Creates the plug-in's tool windows in this process, each in its own host form under the name
/// Rider knows it by (RiderPackageServiceProvider), and lends them to Rider: when Rider opens its
/// tool window of that name it asks for the content and gets the host form's handle back. Rider's
/// visibility and size changes of its tool windows are passed on to them.
/// </summary>
public class RiderToolwindowLauncher
{
	private static readonly Dictionary<string, RiderToolWindowHostForm> _hostForms = new Dictionary<string, RiderToolWindowHostForm>();

	/// <summary>
	/// Runs on the UI thread before the solution loads: the windows follow the engine's events from
	/// the start.
	/// </summary>
	public static void CreateWindows()
	{
		createWindow("NCrunch Tests", new TestsWindow());
		createWindow("NCrunch Metrics", new MetricsTreeWindow());
		createWindow("NCrunch Processing Queue", new ProcessingQueueWindow());
		createWindow("NCrunch Configuration", new ConfigurationWindow());
		createWindow("Status Indicator Window", new StatusIndicatorWindow());
		createWindow("NCrunch Distributed Processing", new DistributedProcessingWindow());
		createWindow("NCrunch Hotspots", new HotSpotsWindow());
		createWindow("NCrunch RDI Storage Management", new RdiStorageInspectorWindow());
	}

	private static void createWindow(string toolWindowName, DockableWindow window)
	{
		var hostForm = new RiderToolWindowHostForm(toolWindowName);
		hostForm.Host(window);
		_hostForms[toolWindowName] = hostForm;
	}

	public RiderToolwindowLauncher()
	{
		EventRouter.SubscribeTo<RiderToolWindowOpenRequested>(toolWindowOpenRequested, EventSubscriptionThread.UIThread);
		EventRouter.SubscribeTo<RiderToolWindowVisibilityChanged>(toolWindowVisibilityChanged, EventSubscriptionThread.UIThread);
		EventRouter.SubscribeTo<RiderToolWindowScalingChangedEvent>(toolWindowScalingChanged, EventSubscriptionThread.UIThread);

		EventRouter.Publish(new RiderReadyToAcceptToolWindowRequests());
	}

	private void toolWindowOpenRequested(RiderToolWindowOpenRequested e)
	{
		if (!_hostForms.TryGetValue(e.ToolWindowName, out var hostForm))
			return;

		hostForm.Show();
		EventRouter.Publish(new RiderToolWindowTransfer(hostForm.Handle, e.ToolWindowName));
	}

	private void toolWindowVisibilityChanged(RiderToolWindowVisibilityChanged e)
	{
		if (!_hostForms.TryGetValue(e.ToolWindowName, out var hostForm))
			return;

		// Rider's tool window being shown or hidden is what the IDE's frame does in Visual Studio.
		var window = (DockableWindow) hostForm.Controls[0];
		if (e.IsVisible && !window.IsOpenAccordingToDte)
			window.OnOpenAccordingToDte();
		else if (!e.IsVisible && window.IsOpenAccordingToDte)
			window.OnCloseAccordingToDte();
	}

	private void toolWindowScalingChanged(RiderToolWindowScalingChangedEvent e)
	{
		if (_hostForms.TryGetValue(e.ToolWindowName, out var hostForm))
			hostForm.Size = new Size(e.Width, e.Height);
	}

	/// <summary>
	/// Passes a window message (a display or DPI change) to every tool window.
	/// </summary>
	public static void SendMessageToAllToolWindows(Message message)
	{
		foreach (var hostForm in _hostForms.Values)
			hostForm.ProcessMessage(Message.Create(hostForm.Handle, message.Msg, message.WParam, message.LParam));
	}
}
