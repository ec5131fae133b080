/*
 * Extends the version and build-state provider with global and local service lookups, and with
 * factories for the package's tool windows, each returned as a showable frame wrapper.
 * GetWpfTextView turns a text manager view into an editor view object, which WpfEditorWindow casts
 * to IWpfTextView.
 */
using System;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace nCrunch.VSAddIn
{
    public interface IVsPackageServiceProvider : IPackageServiceProvider
    {
        object GetServiceGlobal(Type serviceType);
        object GetServiceLocal(Type serviceType);
        IVsWindowFrameWrapper CreateResultsToolWindow();
        IVsWindowFrameWrapper CreateMetricsToolWindow();
        IVsWindowFrameWrapper CreateProcessingQueueToolWindow();
        IVsWindowFrameWrapper CreateComponentConfigToolWindow();
        IVsWindowFrameWrapper CreateStatusIndicatorToolWindow();
        IVsWindowFrameWrapper CreateGridManagementToolWindow();
        object GetWpfTextView(IVsTextView textView);
        IVsWindowFrameWrapper CreateHotSpotsWindow();
    }
}
