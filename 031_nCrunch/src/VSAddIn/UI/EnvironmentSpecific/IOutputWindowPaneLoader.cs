/*
 * Looks up an IDE output window pane by its pane identifier.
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
