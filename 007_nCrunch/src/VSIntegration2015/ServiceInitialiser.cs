/*
 * Registers the services needed for this integration in the ServiceLocator and reports the IDE
 * version. The MSBuild data proxy is added as a singleton only when running inside the real
 * environment, and WPF service setup always follows.
 */
using nCrunch.Common;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.Synchronisation;
using nCrunch.VSAddIn.WpfUI;
using nCrunch.VSIntegration2010;

namespace nCrunch.VSIntegration2015
{
    public class ServiceInitialiser
    {
        public static void InitialiseServiceLocator(IVsPackageServiceProvider packageServiceProvider, bool isRuntimeEnvironment, IDEVersion? vsVersion)
        {
            if (isRuntimeEnvironment)
                ServiceLocator.Instance.AddType<IMSBuildProjectDataProxy, VS2010BuildProjectDataProxy>(ServiceLocator.LifeStyleType.Singleton);

            WpfServiceInitialiser.InitialiseServiceLocator(isRuntimeEnvironment, vsVersion);
        }

        /// <summary>
        /// This method always returns VS2015.
        /// </summary>
        public static IDEVersion GetVisualStudioVersion()
        {
            return IDEVersion.VS2015;
        }
    }
}
