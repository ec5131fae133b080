/*
 * Fetches an Output window pane by GUID from the global Visual Studio output window service,
 * tracing a message and returning null if the service or the pane is unavailable.
 */
using System;
using System.Diagnostics;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

#nullable disable
internal sealed class OutputWindowPaneLoader : IOutputWindowPaneLoader
{
  public IVsOutputWindowPane GetOutputWindowPane(Guid e)
  {
    IVsOutputWindow chars = Package.GetGlobalService(typeof (SVsOutputWindow)) as IVsOutputWindow;
    if (chars == null)
    {
      Trace.WriteLine(StringTable.bi(1432888458));
      return (IVsOutputWindowPane) null;
    }
    IVsOutputWindowPane windowPane;
    // Only a failing HRESULT from GetPane falls through to the trace and null return.
    if (!ErrorHandler.Failed(chars.GetPane(ref e, out windowPane)))
      return windowPane;
    Trace.WriteLine(StringTable.bi(1432888543));
    return (IVsOutputWindowPane) null;
  }
}
