using System.Windows.Forms;

namespace nCrunch.RiderIntegration;

/// <summary>
/// A top-level window holding one of the plug-in's windows; Rider takes it into its tool window of
/// the same name (RiderToolWindowTransfer hands over its handle).
/// </summary>
public class RiderToolWindowHostForm : Form
{
	public RiderToolWindowHostForm(string toolWindowName)
	{
		ToolWindowName = toolWindowName;
		Text = toolWindowName;
		FormBorderStyle = FormBorderStyle.None;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.Manual;
	}

	public string ToolWindowName { get; }

	public void Host(Control content)
	{
		content.Dock = DockStyle.Fill;
		Controls.Add(content);
	}

	/// <summary>
	/// Handles a message meant for every tool window (see RiderToolwindowLauncher.SendMessageToAllToolWindows).
	/// </summary>
	public void ProcessMessage(Message message)
	{
		WndProc(ref message);
	}
}
