using System.Runtime.InteropServices;

namespace nCrunch.RiderIntegration;

/// <summary>
/// The user32 calls that find Rider's main window among its process's top-level windows.
/// </summary>
internal static class Win32
{
	public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

	[DllImport("user32.dll")]
	public static extern bool EnumWindows(EnumWindowsProc enumProc, IntPtr lParam);

	[DllImport("user32.dll")]
	public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int processId);

	[DllImport("user32.dll")]
	public static extern bool IsWindowVisible(IntPtr hWnd);

	[DllImport("user32.dll")]
	public static extern IntPtr GetParent(IntPtr hWnd);
}
