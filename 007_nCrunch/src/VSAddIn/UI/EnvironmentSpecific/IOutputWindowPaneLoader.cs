/*
 * Looks up an IDE output window pane by its Guid.
 */
namespace nCrunch.VSAddIn.UI.EnvironmentSpecific
{
    using System;
    using Microsoft.VisualStudio.Shell.Interop;

    public interface IOutputWindowPaneLoader
    {
        IVsOutputWindowPane GetOutputWindowPane(Guid outputPaneGuid);
    }
}
