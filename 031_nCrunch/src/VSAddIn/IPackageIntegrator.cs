/*
 * Lifecycle contract for a package integrator: initialise, automation hookup, startup completion,
 * termination.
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
