/*
 * Abstracts fetching an Output window pane by GUID; OutputWindowPaneLoader returns null when the
 * pane cannot be fetched.
 */
using System;
using Microsoft.VisualStudio.Shell.Interop;

namespace nCrunch.VSAddIn.UI.EnvironmentSpecific
{
    public interface IOutputWindowPaneLoader
    {
        IVsOutputWindowPane GetOutputWindowPane(Guid outputPaneGuid);
    }
}
