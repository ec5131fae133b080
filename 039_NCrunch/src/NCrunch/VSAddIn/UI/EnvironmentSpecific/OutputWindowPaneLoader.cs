/*
 * Looks up a Visual Studio output window pane through the global output window service. It returns
 * null and writes a trace line when either the service or the pane cannot be obtained, so callers
 * must handle a null pane.
 */
using System;
using System.Diagnostics;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace nCrunch.VSAddIn.UI.EnvironmentSpecific
{
    internal sealed class OutputWindowPaneLoader : IOutputWindowPaneLoader
    {
        public IVsOutputWindowPane GetOutputWindowPane(Guid outputPaneGuid)
        {
            // The as-cast yields null when the service is missing or lacks IVsOutputWindow, which
            // the check below catches.
            var windowService = Package.GetGlobalService(typeof(SVsOutputWindow)) as IVsOutputWindow;
            if (windowService == null)
            {
                Trace.WriteLine("Unable to get output window status bar service.  Visual Studio will not be able to report build status");
                return null;
            }

            IVsOutputWindowPane pane;
            // GetPane reports failure through its HRESULT rather than an exception, so
            // ErrorHandler.Failed decides the miss.
            if (ErrorHandler.Failed(windowService.GetPane(ref outputPaneGuid, out pane)))
            {
                Trace.WriteLine("Unable to find get Microsoft.VisualStudio.Shell.Interop.IVsOutputWindowPane.  Visual Studio will not be able to report build status");
                return null;
            }

            return pane;
        }
    }
}
