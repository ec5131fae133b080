/*
 * Contract for a package integrator: set up with the package service provider, then handle startup
 * completion, automation hookup and termination.
 */
using Microsoft.VisualStudio.Shell.Interop;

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
