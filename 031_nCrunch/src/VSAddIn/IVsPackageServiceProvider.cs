/*
 * Package-level service access for the IDE. It separates global and local service lookup and
 * converts native text views into WPF views and outlining managers, returned as untyped objects.
 */
using nCrunch.Client;
using nCrunch.Common;
using System;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;

namespace nCrunch.VSAddIn
{
	public interface IVsPackageServiceProvider : IPackageServiceProvider
	{
		IDEDescriptor IdeDescriptor { get; set; }
        Object GetServiceGlobal(Type serviceType);
        Object GetServiceLocal(Type serviceType);
		Object GetWpfTextView(IVsTextView textView);
        Object GetOutliningManager(IWpfTextView wpfTextView);
    }
}
