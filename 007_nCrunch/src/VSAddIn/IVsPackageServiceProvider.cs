/*
 * Extends IPackageServiceProvider with IDE-specific lookups: services resolved globally or locally
 * by type, the WPF view behind a text view, and that view's outlining manager. All results are
 * returned as object for callers to cast.
 */
using System;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text.Editor;
using nCrunch.Client;
using nCrunch.Common;

namespace nCrunch.VSAddIn
{
    public interface IVsPackageServiceProvider : IPackageServiceProvider
    {
        IDEDescriptor IdeDescriptor { get; set; }

        object GetServiceGlobal(Type serviceType);
        object GetServiceLocal(Type serviceType);
        object GetWpfTextView(IVsTextView textView);
        object GetOutliningManager(IWpfTextView wpfTextView);
    }
}
