/*
 * Registers the WPF-specific service implementations, then the shared Visual Studio ones, then a
 * status icon presenter built from the registered UI integrator.
 */
using nCrunch.Common;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.VSAddIn.UI.WindowManagement;
using nCrunch.VSAddIn.WpfUI.CoverageMarkers;

namespace nCrunch.VSAddIn.WpfUI
{
    public class WpfServiceInitialiser
    {
        public static void InitialiseServiceLocator(
            bool isRuntimeEnvironment,
            VisualStudioVersion? vsVersion)
        {
            // Outside the runtime environment nothing WPF-specific is registered, and only the
            // shared initialiser runs.
            if (isRuntimeEnvironment)
            {
                ServiceLocator.Instance.AddType<LoadingJellybean, LoadingJellybean2010>(
                    ServiceLocator.LifeStyleType.Transient);
                ServiceLocator.Instance.AddType<IVsWpfUIIntegrator, VsWpfUIIntegrator>(
                    ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<IOutputWindowPaneLoader, OutputWindowPaneLoader>();
                ServiceLocator.Instance.AddType<IEditorWindow, WpfEditorWindow>();
                ServiceLocator.Instance.AddType<IMarkerDrawingFactory, MarkerDrawingFactory>(
                    ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<IWpfCoverageMarkerSettings, WpfCoverageMarkerSettings>(
                    ServiceLocator.LifeStyleType.Singleton);
            }

            // Runs between the two runtime blocks. The presenter below resolves
            // IVsWpfUIIntegrator, so it must come after that registration.
            VsServiceInitialiser.InitialiseServiceLocator(isRuntimeEnvironment, vsVersion);

            if (isRuntimeEnvironment)
            {
                // The cast assumes the resolved IVsWpfUIIntegrator is the VsWpfUIIntegrator
                // registered above as a singleton, so the presenter shares that one instance.
                ServiceLocator.Instance.AddInstance<StatusIconPresenter>(
                    new StatusIconPresenter((VsWpfUIIntegrator)ServiceLocator.Get<IVsWpfUIIntegrator>()));
            }
        }
    }
}
