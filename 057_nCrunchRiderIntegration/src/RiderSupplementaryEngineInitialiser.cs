/*
 * Runs Rider-specific start-up work on top of the default supplementary initialisation. It records
 * the current process id in an environment variable and enables the MCP hosted environment, tied
 * to the Rider ancestor process when one is found. It then registers Rider implementations of
 * popups, editor tracking, element factories and debugger integration in the ServiceLocator.
 */
using System;
using System.Diagnostics;
using nCrunch.Client;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.MCP;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.RiderIntegration.Debugger;
using nCrunch.RiderIntegration.Editor;
using nCrunch.RiderIntegration.Rdi;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.UI.Rdi;
using nCrunch.VSAddIn.WpfUI.Rdi;

namespace nCrunch.RiderIntegration;

public class RiderSupplementaryEngineInitialiser : DefaultSupplementaryEngineInitialiser
{
    public override void PerformAdditionalInitialisation()
    {
        Environment.SetEnvironmentVariable("NCrunch.MasterProcessId", Process.GetCurrentProcess().Id.ToString());

        var processLocator = new McpProcessLocator();
        // Failing to find a Rider64.exe ancestor is only logged, and start-up continues, with the
        // check below choosing the variant without a process id.
        var riderPid = processLocator.GetAncestorProcessIdForCurrentProcess("Rider64.exe", out var errorLocatingParent);
        if (errorLocatingParent != null)
            Logger.LogLine(LogVerbosity.Normal, $"Failed to identify the Rider process for NCrunch MCP: {errorLocatingParent}");

        // Only a positive process id is passed on, so zero or a negative value falls back to
        // enabling MCP without a Rider process.
        if (riderPid > 0)
            McpIdeHostedEnvironment.EnableForCurrentProcess(riderPid.ToString());
        else
            McpIdeHostedEnvironment.EnableForCurrentProcess();

        ServiceLocator.Instance.AddInstance(new DelayedWorkspaceCleaner(ServiceLocator.Get<IWorkingDirectory>().Value));
        // The existing IEngineResetCoordinator is resolved before the new registration, so the
        // Rider coordinator wraps whatever was registered before it.
        ServiceLocator.Instance.AddInstance<IEngineResetCoordinator>(new RiderEngineResetCoordinator(ServiceLocator.Get<IEngineResetCoordinator>()));

        ServiceLocator.Instance.AddType<IPopupShower, RiderPopupShower>();
        // The popup types are registered as transient, while the element factory below is a
        // singleton.
        ServiceLocator.Instance.AddType<ITestListCoveragePopup, TestListCoveragePopup>(ServiceLocator.LifeStyleType.Transient);
        ServiceLocator.Instance.AddType<IExceptionCoveragePopup, ExceptionCoveragePopup>(ServiceLocator.LifeStyleType.Transient);
        ServiceLocator.Instance.AddType<IRdiFrameSelectionPopup, RdiFrameSelectionPopup>(ServiceLocator.LifeStyleType.Transient);
        ServiceLocator.Instance.AddType<IRdiDataPointSearchPopup, RdiDataPointSearchPopup>(ServiceLocator.LifeStyleType.Transient);
        
        ServiceLocator.Instance.AddInstance(new UIWindowLauncher());
        ServiceLocator.Instance.AddInstance(new EditorTracker());
        ServiceLocator.Instance.AddType<IRdiElementFactory, RiderRdiElementFactory>(ServiceLocator.LifeStyleType.Singleton);

        ServiceLocator.Instance.AddInstance<IVsIntegrationDebugger>(new RiderDebugIntegration());
        ServiceLocator.Instance.AddInstance<IDebugger>(new RiderDebuggerIntegration());
    }
}
