/*
 * Contract for fetching a Visual Studio output window pane by its GUID.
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
