/*
 * Registers services with the shared service locator and reports a fixed IDE version. The MSBuild
 * project data proxy is bound only in the runtime environment, and the WPF layer's own
 * registration runs in every case.
 */
namespace nCrunch.VSIntegration2010
{
using global::nCrunch.Common;
using global::nCrunch.VSAddIn;
using global::nCrunch.VSAddIn.WpfUI;
using global::nCrunch.VSAddIn.Synchronisation;

public class ServiceInitialiser
{
  public static void InitialiseServiceLocator(IVsPackageServiceProvider packageServiceProvider, bool isRuntimeEnvironment, IDEVersion? vsVersion) {
    // Outside the runtime environment the proxy binding is skipped entirely.
    if(isRuntimeEnvironment)
      ServiceLocator.Instance.AddType<global::nCrunch.VSAddIn.Synchronisation.IMSBuildProjectDataProxy, VS2010BuildProjectDataProxy>(ServiceLocator.LifeStyleType.Custom);
    // Runs after the binding above; a null vsVersion is passed through unchanged.
    global::nCrunch.VSAddIn.WpfUI.WpfServiceInitialiser.InitialiseServiceLocator(isRuntimeEnvironment, vsVersion);
  }

  public static IDEVersion GetVisualStudioVersion() {
    // Constant result, independent of the running IDE.
    return IDEVersion.VS2015;
  }
}

}
