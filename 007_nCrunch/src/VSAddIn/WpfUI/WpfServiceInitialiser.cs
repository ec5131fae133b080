// ReSharper disable RedundantUsingDirective
using System;
using System.Diagnostics;
using nCrunch.Common;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.VSAddIn.WpfUI.CoverageMarkers;
using nCrunch.VSAddIn.WpfUI.Rdi;
using nCrunch.Client.MCP;
// ReSharper restore RedundantUsingDirective

namespace nCrunch.VSAddIn.WpfUI
{
    /// <summary>
    /// Registers the WPF-specific services in the service locator around the shared Visual Studio
    /// registrations.
    /// </summary>
    public class WpfServiceInitialiser
    {
		public static void InitialiseServiceLocator(bool isRuntimeEnvironment, IDEVersion? vsVersion)
		{
            if (isRuntimeEnvironment)
		    {
		        // Child processes started afterwards with the default environment inherit this
		        // variable holding the current process id.
		        Environment.SetEnvironmentVariable("NCrunch.MasterProcessId", Process.GetCurrentProcess().Id.ToString());
                
                McpIdeHostedEnvironment.EnableForCurrentProcess();

                ServiceLocator.Instance.AddType<LoadingJellybean, LoadingJellybean>(ServiceLocator.LifeStyleType.Transient);
                ServiceLocator.Instance.AddType<IVsWpfUIIntegrator, VsWpfUIIntegrator>(ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<IOutputWindowPaneLoader, OutputWindowPaneLoader>();
                ServiceLocator.Instance.AddType<IRdiElementFactory, VsRdiElementFactory>(ServiceLocator.LifeStyleType.Singleton);
                // The manager's createEditorWindow resolves this mapping for each new document
                // window.
                ServiceLocator.Instance.AddType<IEditorWindow, WpfEditorWindow>();
                ServiceLocator.Instance.AddType<IMarkerDrawingFactory, MarkerDrawingFactory>(ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<IWpfCoverageMarkerSettings, WpfCoverageMarkerSettings>(ServiceLocator.LifeStyleType.Singleton);
		    }

		    // The shared registrations run in both environments, after the WPF types.
		    VsServiceInitialiser.InitialiseServiceLocator(isRuntimeEnvironment, vsVersion);

            if (isRuntimeEnvironment)
            {
                // Registered after the shared set-up. It casts the resolved integrator to the
                // concrete VsWpfUIIntegrator singleton registered above.
                ServiceLocator.Instance.AddInstance<EngineIconPresenter>(new EngineIconPresenter((VsWpfUIIntegrator)ServiceLocator.Get<IVsWpfUIIntegrator>()));
            }
		}
    }
}
