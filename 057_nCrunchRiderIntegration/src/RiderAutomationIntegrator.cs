/*
 * Implements the shared automation interface for Rider. It keeps the main window handle that Rider
 * reports through an event, and can find a visible window of a process by enumerating top-level
 * windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.RiderIntegration.Events;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI;

namespace nCrunch.RiderIntegration
{
	public partial class RiderAutomationIntegrator : IAutomationIntegratorShared
	{
		private static nint getRiderMainWindowHandle(int processId)
		{
			var handle = IntPtr.Zero;
			var handles = new List<IntPtr>();

			Win32.EnumWindows((hWnd, lParam) =>
			{
				Win32.GetWindowThreadProcessId(hWnd, out var checkProcessId);

				if (checkProcessId == processId)
				{
					if (Win32.IsWindowVisible(hWnd))
						handles.Add(hWnd);
				}

				return true;
			}, IntPtr.Zero);

			if (!handles.Any())
				return handle;

			// The first visible window with no parent is preferred. If every visible window has a
			// parent, the last one found is used. Zero is returned when the process has no visible
			// window.
			handle = handles.FirstOrDefault(h => Win32.GetParent(h) == IntPtr.Zero);
			if (handle == IntPtr.Zero)
				handle = handles.Last();
			return handle;
		}

		public nint MainWindowHandleFromRider { get; set; } = IntPtr.Zero;

		public nint MainWindowHandleFromPid { get; set; } = IntPtr.Zero;

		public RiderAutomationIntegrator()
		{
			EventRouter.SubscribeTo<RiderMainWindowEventHandleReceivedEvent>(m => MainWindowHandleFromRider = m.Handle);
		}

		public void JumpToDocument(FilePath documentFilePath)
		{
		}

		public bool IsSystemEnabled => true;
	}
}
