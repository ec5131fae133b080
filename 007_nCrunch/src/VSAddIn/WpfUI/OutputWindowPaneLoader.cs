/*
 * Looks up an existing Output window pane by GUID from the shell, writing a trace line and
 * returning null when the output window service is unavailable or GetPane reports failure, so
 * callers must handle null.
 */
using System;
using System.Diagnostics;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using nCrunch.Common.Logging;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

namespace nCrunch.VSAddIn.WpfUI
{
    internal class OutputWindowPaneLoader : IOutputWindowPaneLoader
    {
        public IVsOutputWindowPane GetOutputWindowPane(Guid outputPaneGuid)
        {
            var outputWindow = Package.GetGlobalService(typeof (SVsOutputWindow)) as IVsOutputWindow;
            if (outputWindow == null)
            {
                Trace.WriteLine("OutputWindowLogger.getWindowPane: Failed to get a reference to IVsOutputWindow");
                return null;
            }

            IVsOutputWindowPane vsOutputWindowPane;
            // ErrorHandler.Failed treats any failing HRESULT as an error, including when no pane
            // with this GUID has been created.
            if (ErrorHandler.Failed(outputWindow.GetPane(ref outputPaneGuid, out vsOutputWindowPane)))
            {
                Trace.WriteLine("OutputWindowLogger.getWindowPane: Failed to get a reference to the Output Window General pane");
                return null;
            }
            return vsOutputWindowPane;
        }
    }
}
