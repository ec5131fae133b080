/*
 * Looks up a Visual Studio Output window pane by GUID through the global output window service,
 * tracing a message and returning null if the service or the pane is unavailable.
 */
using System;
using System.Diagnostics;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

sealed class OutputWindowPaneLoader : IOutputWindowPaneLoader
{
    public IVsOutputWindowPane GetOutputWindowPane(Guid clsid)
    {
        var output = Package.GetGlobalService(typeof(SVsOutputWindow)) as IVsOutputWindow;
        
        if (output == null)
        {
            Trace.WriteLine("Unable to load Visual Studio Output Window");
            return null;
        }

        IVsOutputWindowPane pane;
        // GetPane reports failure through its HRESULT rather than by throwing, so the result is
        // checked explicitly.
        int hr = output.GetPane(ref clsid, out pane);
        if (ErrorHandler.Failed(hr))
        {
            Trace.WriteLine("Unable to load Visual Studio Output Window Pane");
            return null;
        }

        return pane;
    }
}
