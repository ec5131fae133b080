/*
 * Registers the services the WPF user interface needs with the shared service locator, then hands
 * over to the add-in layer's own initialiser. The host-specific types are registered only when
 * running inside the host. Other callers get just the common registrations plus the status icon
 * synchroniser.
 */
using nCrunch.Client;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.Shell;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.WpfUI;
using nCrunch.WpfUI.CoverageMarkers;
using nCrunch.WpfUI.StatusIcon;
using Microsoft.VisualStudio.Shell.Interop;

namespace nCrunch.WpfUI
{
    public class ServiceInitialiser
    {
        static public void InitialiseServiceLocator(bool isRuntimeEnvironment, bool trackThreads = false)
        {
            if (isRuntimeEnvironment)
            {
                ServiceLocator.Instance.AddType<LoadingJellybean, LoadingJellybean2010>();
                ServiceLocator.Instance.AddType<IVsWpfUIIntegrator, VsWpfUIIntegrator>(ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<IOutputWindowPaneLoader, OutputWindowPaneLoader>();
                ServiceLocator.Instance.AddType<IEditorWindow, WpfEditorWindow>();
                ServiceLocator.Instance.AddType<IMarkerDrawingFactory, MarkerDrawingFactory>(ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<IVsStatusBar, VsStatusBar>(ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<ClientConfigProxyVS2008, ClientConfigProxyVS2010>();
            }

            // Runs after the WPF-specific registrations above and before the status icon instances
            // are added.
            VSAddIn.ServiceInitialiser.InitialiseServiceLocator(isRuntimeEnvironment, trackThreads);

            ServiceLocator.Instance.AddInstance<StatusIconSynchroniser>(new StatusIconSynchroniser());

            if (isRuntimeEnvironment)
                ServiceLocator.Instance.AddInstance<StatusIconPresenter>(new StatusIconPresenter((VsWpfUIIntegrator)ServiceLocator.Get<IVsWpfUIIntegrator>()));
        }
    }
}
