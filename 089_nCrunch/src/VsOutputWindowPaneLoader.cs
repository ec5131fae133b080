/*
 * Fetches an existing Visual Studio output window pane by GUID through the global SVsOutputWindow
 * service. It traces a message and returns null if the service is unavailable or the pane lookup
 * fails.
 */
using System;
using System.Diagnostics;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

internal sealed class VsOutputWindowPaneLoader : IOutputWindowPaneLoader
{
	public IVsOutputWindowPane GetOutputWindowPane(Guid guid)
	{
		var output = Package.GetGlobalService(typeof(SVsOutputWindow)) as IVsOutputWindow;
		if (output == null)
		{
			Trace.WriteLine("Could not create OutputWindow");
			return null;
		}

		IVsOutputWindowPane porcelanPane;
		// GetPane returns an HRESULT; ErrorHandler.Failed treats any negative code as failure.
		if (ErrorHandler.Failed(output.GetPane(ref guid, out porcelanPane)))
		{
			Trace.WriteLine("Failed to start output window");
			return null;
		}
		return porcelanPane;
	}
}
