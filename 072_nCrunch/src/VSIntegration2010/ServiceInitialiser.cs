/*
 * In a runtime environment, registers the VS2010 build project data proxy as the singleton
 * IMSBuildProjectDataProxy, then passes the same flag and version on to the WPF service
 * initialiser. GetVisualStudioVersion returns the 2013 value on every call.
 */
using nCrunch.Client.EngineModes;
using nCrunch.Client.Session;
using nCrunch.Common;
using nCrunch.Core.Controller;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.Synchronisation;
using nCrunch.WpfUI;

namespace nCrunch.VSIntegration2010
{
    public class ServiceInitialiser
    {
        public static void InitialiseServiceLocator(IVsPackageServiceProvider packageServiceProvider, bool isRuntimeEnvironment, VisualStudioVersion? vsVersion)
        {
            if(isRuntimeEnvironment)
            {
                ServiceLocator.Instance.AddType<IMSBuildProjectDataProxy, VS2010BuildProjectDataProxy>(ServiceLocator.LifeStyleType.Singleton);
            }

            WpfServiceInitialiser.InitialiseServiceLocator(isRuntimeEnvironment, vsVersion);
        }

        public static VisualStudioVersion GetVisualStudioVersion()
        {
            return VisualStudioVersion.Visualstudio2013;
        }
    }
}
