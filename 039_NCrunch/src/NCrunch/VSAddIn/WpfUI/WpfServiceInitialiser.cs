/*
 * Registers WPF-specific service implementations when running in the real environment, then runs
 * the shared Visual Studio registration. In the runtime case it finally adds a status icon
 * presenter built on the integrator. The WPF registrations happen before the shared initialiser is
 * called.
 */
using System;
using nCrunch.Common;
using nCrunch.VSAddIn.UI;

namespace nCrunch.VSAddIn.WpfUI
{
    public class WpfServiceInitialiser
    {
        public static void InitialiseServiceLocator(bool isRuntimeEnvironment, VisualStudioVersion? vsVersion)
        {
            if (isRuntimeEnvironment)
            {
                /* ------------ Environment-specific replacements ------------ */
                ServiceLocator.Instance.AddType<LoadingJellybean, LoadingJellybean2010>();
                ServiceLocator.Instance.AddType<IVsWpfUIIntegrator, VsWpfUIIntegrator>(ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<nCrunch.VSAddIn.UI.EnvironmentSpecific.IOutputWindowPaneLoader, nCrunch.VSAddIn.UI.EnvironmentSpecific.OutputWindowPaneLoader>();
                ServiceLocator.Instance.AddType<nCrunch.VSAddIn.UI.EnvironmentSpecific.IEditorWindow, WpfEditorWindow>();
                ServiceLocator.Instance.AddType<CoverageMarkers.IMarkerDrawingFactory, CoverageMarkers.MarkerDrawingFactory>(ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<IWpfCoverageMarkerSettings, WpfCoverageMarkerSettings>(ServiceLocator.LifeStyleType.Singleton);
            }

            // Called whether or not isRuntimeEnvironment is true; only the surrounding WPF
            // registrations depend on that flag.
            VsServiceInitialiser.InitialiseServiceLocator(isRuntimeEnvironment, vsVersion);

            if (isRuntimeEnvironment)
            {
                // Casting to VsWpfUIIntegrator relies on the singleton registration above, so the
                // presenter receives that same instance.
                var integrator = (VsWpfUIIntegrator)ServiceLocator.Get<IVsWpfUIIntegrator>();
                ServiceLocator.Instance.AddInstance<StatusIconPresenter>(new StatusIconPresenter(integrator));
            }
        }
    }
}
