/*
 * Lifecycle contract: initialise with a service provider, handle startup completion, integrate
 * with automation, and terminate.
 */
namespace nCrunch.VSAddIn
{
    public interface IPackageIntegrator
    {
        void Initialise(IVsPackageServiceProvider serviceProvider);
        void Terminate();
        void OnStartupCompleted();

        void IntegrateWithVSAutomation();
    }
}
