/*
 * Looks up a Visual Studio Output window pane by GUID through the global SVsOutputWindow service.
 * If either the service or the pane cannot be obtained, it writes a trace line and returns null,
 * so callers must check for null before writing to the pane.
 */
using System;
using System.Diagnostics;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

namespace nCrunch.VSAddIn.Actions
{
    internal sealed class OutputWindowPaneLoader : IOutputWindowPaneLoader
    {
        public IVsOutputWindowPane GetOutputWindowPane(Guid outputPaneGuid)
        {
            IVsOutputWindow outputWindow = Package.GetGlobalService(typeof(SVsOutputWindow)) as IVsOutputWindow;
            if (outputWindow == null)
            {
                Trace.WriteLine($"{nameof(OutputWindowPaneLoader)}::{nameof(GetOutputWindowPane)} - Output window not found");
                return null;
            }

            // GetPane returns an HRESULT, and ErrorHandler.Failed treats any negative code as
            // failure.
            if (ErrorHandler.Failed(outputWindow.GetPane(ref outputPaneGuid, out IVsOutputWindowPane outputWindowPane)))
            {
                Trace.WriteLine($"{nameof(OutputWindowPaneLoader)}::{nameof(GetOutputWindowPane)} - Output window not found");
                return null;
            }

            return outputWindowPane;
        }
    }
}
