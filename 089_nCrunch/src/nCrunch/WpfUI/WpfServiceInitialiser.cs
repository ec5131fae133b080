/*
 * Registers the WPF UI services with the shared ServiceLocator, then passes both arguments to
 * VsServiceInitialiser for its own registrations. The WPF mappings and the StatusIconPresenter
 * instance are added only when isRuntimeEnvironment is true; otherwise only the shared initialiser
 * runs. The presenter is added last because it resolves the integrator registered earlier.
 */
using nCrunch.Common;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.WpfUI.CoverageMarkers;
using nCrunch.WpfUI.StatusIcon;

namespace nCrunch.WpfUI
{
    public class WpfServiceInitialiser
    {
        public static void InitialiseServiceLocator(bool isRuntimeEnvironment, VisualStudioVersion? vsVersion)
        {
            if (isRuntimeEnvironment)
            {
                ServiceLocator.Instance.AddType<LoadingJellybean, LoadingJellybean2010>(ServiceLocator.LifeStyleType.Transient);
                // The singleton lifestyle lets the presenter below receive the same integrator
                // instance that other resolvers get.
                ServiceLocator.Instance.AddType<IVsWpfUIIntegrator, VsWpfUIIntegrator>(ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<IOutputWindowPaneLoader, OutputWindowPaneLoader>();
                ServiceLocator.Instance.AddType<IEditorWindow, WpfEditorWindow>();
                ServiceLocator.Instance.AddType<IMarkerDrawingFactory, MarkerDrawingFactory>(ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<IWpfCoverageMarkerSettings, WpfCoverageMarkerSettings>(ServiceLocator.LifeStyleType.Singleton);
            }

            VsServiceInitialiser.InitialiseServiceLocator(isRuntimeEnvironment, vsVersion);

            // The cast to VsWpfUIIntegrator succeeds only because IVsWpfUIIntegrator is mapped to
            // that concrete type above.
            if (isRuntimeEnvironment)
                ServiceLocator.Instance.AddInstance<StatusIconPresenter>(new StatusIconPresenter((VsWpfUIIntegrator)ServiceLocator.Get<IVsWpfUIIntegrator>()));
        }
    }
}
