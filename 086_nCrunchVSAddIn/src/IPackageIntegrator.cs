/*
 * Declares package lifecycle hooks: initialise with a service provider, startup completion,
 * automation integration and termination.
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
