namespace nCrunch.RiderIntegration;

public partial class RiderAutomationIntegrator
{
	/// <summary>
	/// The handle Rider sent; until it has, the main window of the Rider process this engine runs
	/// under, looked up once (only where user32 is available).
	/// </summary>
	public IntPtr GetMainWindowHandle()
	{
		if (MainWindowHandleFromRider != IntPtr.Zero)
			return MainWindowHandleFromRider;

		if (MainWindowHandleFromPid == IntPtr.Zero && Environment.OSVersion.Platform == PlatformID.Win32NT)
		{
			var riderProcessId = new McpProcessLocator().GetAncestorProcessIdForCurrentProcess("Rider64.exe", out _);
			if (riderProcessId > 0)
				MainWindowHandleFromPid = getRiderMainWindowHandle(riderProcessId);
		}

		return MainWindowHandleFromPid;
	}
}
